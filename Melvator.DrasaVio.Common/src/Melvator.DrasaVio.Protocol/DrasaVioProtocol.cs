using System;
using System.IO;
using ProtoBuf;

namespace Melvator.DrasaVio.Protocol
{
    /// <summary>
    /// Reads and writes one protobuf message of type T per call; the caller frames it. Every
    /// failure to parse a message becomes a DrasaVioProtocolException.
    /// </summary>
    public class DrasaVioProtocol<T>
    {
        public virtual void Initialize()
        {
            Serializer.PrepareSerializer<T>();
        }

        public virtual T ReadMessage(Stream stream)
        {
            try
            {
                return Serializer.Deserialize<T>(stream);
            }
            catch (Exception e) when (e is ProtoException || e is EndOfStreamException || e is InvalidOperationException
                || e is OverflowException || e is ArgumentException || e is IOException)
            {
                throw new DrasaVioProtocolException("Could not parse " + typeof(T).Name + ": " + e.Message, e);
            }
        }

        public virtual void WriteMessage(Stream stream, T message)
        {
            if (message != null)
            {
                Serializer.Serialize(stream, message);
            }
        }
    }

    public enum DrasaVioProtocolCodes : long
    {
        UnkownFailure = 1,
        UnkownCommand = 2,
        BadHMAC = 3,
    }

    public class DrasaVioProtocolException : DrasaVioException
    {
        public DrasaVioProtocolException(string message) : base(message) { }
        public DrasaVioProtocolException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// A message whose integrity check failed; the connection may go on.
    /// </summary>
    public class DrasaVioSecureProtocolException : DrasaVioProtocolException
    {
        public DrasaVioSecureProtocolException(string message) : base(message) { }
    }
}
