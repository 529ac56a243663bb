using System;
using System.IO;
using System.Net.Sockets;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.WindowsRegistry;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service;
using Melvator.DrasaVio.Service.Connectors;
using Xunit;

// Tests that start a service core bind its fixed ports, so collections run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Tests that start the service core share it (and its ports 127.0.0.1/127.0.0.2:7455).
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// The service core, built from the shipped default settings, plus an in-process connector
    /// that hands requests to the core's dispatch as the socket connector does.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public readonly LanriTraCore Core;

        /// <summary>
        /// A store over the same registry keys as the core's. Mono invalidates every open handle
        /// of a registry key when any one of them is closed, so tests use this one and never
        /// dispose a store over the default paths.
        /// </summary>
        public readonly RegistryDataStore Store = new RegistryDataStore();
        readonly TestConnector connector = new TestConnector();

        public ServiceFixture()
        {
            Core = new LanriTraCore(connector, Store);
            Core.StartService();
        }

        public void Dispose()
        {
            Core.StopService();
        }

        /// <summary>
        /// Makes the store serve this setting value.
        /// </summary>
        public void Serve(string name, string value)
        {
            if (Store.RetrieveSetting(name) == null)
                Store.CreateSetting(new DrasaVioSetting(name, value));
            else
                Store.StoreSetting(new DrasaVioSetting(name, value));
        }

        /// <summary>
        /// Dispatches one request in-process.
        /// </summary>
        public DrasaVioMessage Send(DrasaVioMessage request)
        {
            return connector.Raise(request);
        }

        /// <summary>
        /// Writes one framed request (4-byte little-endian length, then the body) to the request
        /// socket and reads one framed reply.
        /// </summary>
        public static DrasaVioMessage SendFramed(BinaryWriter writer, BinaryReader reader, byte[] body)
        {
            writer.Write((uint)body.Length);
            writer.Write(body);
            writer.Flush();
            int length = (int)reader.ReadUInt32();
            return new DrasaVioProtocol<DrasaVioMessage>().ReadMessage(new MemoryStream(reader.ReadBytes(length)));
        }

        public static byte[] Serialize(DrasaVioMessage message)
        {
            var stream = new MemoryStream();
            new DrasaVioProtocol<DrasaVioMessage>().WriteMessage(stream, message);
            return stream.ToArray();
        }

        sealed class TestConnector : IConnector
        {
            public event DrasaVioMessageHandler MessageReceived;

            public DrasaVioMessage Raise(DrasaVioMessage request)
            {
                return MessageReceived(request);
            }

            public void Start() { }

            public void Stop() { }
        }
    }
}
