using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using Melvator.Configuration;
using log4net;
using Melvator.DrasaVio.Logging;

namespace Melvator.DrasaVio.Service.Connectors
{
	/// <summary>
	/// Connector that can receive log messages and write them to the system log.
	/// </summary>
	public class LogConnector : IConnector, IConfigurable, IDisposable
	{
		public static readonly ILog log = LogManager.GetLogger(typeof(LogConnector));
		public const int DRASAVIO_PORT = 7455;
		/// <summary>
		/// 0x28000 bytes is 163840, i.e. 160 KB.
		/// </summary>
		private const int MAX_SANE_MESSAGE_SIZE = 0x28000; // 160K

		private object syncRoot = new object();
		private Socket listenSocket;
		private bool isRunning;

		public bool IsRunning
		{
			get { return isRunning; }
		}

		public event DrasaVioMessageHandler MessageReceived;
		
		public virtual void Configure(IConfiguration config)
		{
			
		}
		
		public void Start()
		{
			log.InfoFormat("Starting connector.");
			lock (syncRoot)
			{
				if (!isRunning)
				{
					CreateSocket();

					isRunning = true;

					BeginAcceptingConnections();
				}
			}
		}

		public void Stop()
		{
			log.InfoFormat("Stopping connector.");
			lock (syncRoot)
			{
				if (isRunning)
				{
					isRunning = false;
					listenSocket.Close();
				}
			}
		}

		void IDisposable.Dispose()
		{
			this.Stop();
		}

		private void CreateSocket()
		{
			IPEndPoint localendpoint = new IPEndPoint(IPAddress.Parse("127.0.0.2"), DRASAVIO_PORT);
			log.InfoFormat("Creating socket and binding to address: {0}", localendpoint);
			this.listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			this.listenSocket.Bind(localendpoint);
		}

		private void BeginAcceptingConnections()
		{
			this.listenSocket.Listen(100);
			this.listenSocket.BeginAccept(new AsyncCallback(AsyncAccept), null);
		}

		private void AsyncAccept(IAsyncResult async)
		{
			// Callbacks that fire after Stop, including when the closed socket completes the
			// pending accept, are ignored here.
			// Held as Stop holds it, so Stop cannot close the socket between the running check and
			// EndAccept or the re-arm.
			lock (syncRoot)
				if (this.isRunning)
				{
					bool noAsyncAccept = false;
					try
					{
						Socket conn = this.listenSocket.EndAccept(async);
						ClientConnection client = new ClientConnection(conn);
						LogContext.EnterConnection(client.Id);
						log.InfoFormat("Accepted connection from {0}", conn.RemoteEndPoint);
						// happy path
						ThreadPool.QueueUserWorkItem(HandleConnection, client);
					}
					catch (SocketException e)
					{
						// one of a few conditions.  Handle special cases
						log.ErrorFormat("Caught socket exception in AsyncAccept: {0}, {1}", e.ErrorCode, e.ToString());

						// safest thing to do is shut everything down and restart; we don't know what the
						// hell is going on, after all.
						if (this.isRunning)
						{
							// Start already queues a fresh accept, so the finally block must not add a
							// second one.
							noAsyncAccept = true;
							this.Stop();
							this.Start();
						}
					}
					finally
					{
						// always set the context back for the main thread.
						// Note that Exit always happens first, so even if we
						// throw an exception, we keep our log context synced.
						LogContext.ExitConnection();

						// accept another connection after we return
						if (!noAsyncAccept && this.isRunning)
						{
							this.listenSocket.BeginAccept(new AsyncCallback(AsyncAccept), null);
						}
					}
				}
		}

		private void HandleConnection(object data)
		{
			using (ClientConnection clientConnection = (ClientConnection)data)
			{
				LogContext.EnterConnection(clientConnection.Id);
				try
				{
					// use a network stream
					log.DebugFormat("Handling connection from {0}", clientConnection.Socket.RemoteEndPoint);
					// The stream does not own the socket; ClientConnection.Dispose closes it.
					NetworkStream stream = new NetworkStream(clientConnection.Socket, FileAccess.ReadWrite, false);

					BinaryReader reader = new BinaryReader(stream);
					// BinaryWriter we don't actually use
					BinaryWriter writer = new BinaryWriter(stream);

					// Read the preamble uint32 size of header
					uint hdrSize = reader.ReadUInt32();
					// sanity check
					if (hdrSize > 1000 || hdrSize <= 0)
					{
						throw new ConnectorException(String.Format("Received header size that was not sane: {0}", hdrSize));
					}

					// Read the header.
					String hdr = ASCIIEncoding.Unicode.GetString(reader.ReadBytes(System.Convert.ToInt32(hdrSize)));
					log.Debug("Header is " + hdr);

					uint messageSize = 0;
					// now, all log messages.  Write each to the log as received.
					do
					{
						try
						{
							// Read the "preamble" which is just a uint32 of the rest of the message length
							messageSize = reader.ReadUInt32();
							// sanity check
							if (messageSize > MAX_SANE_MESSAGE_SIZE || messageSize <= 0)
							{
								throw new ConnectorException(String.Format("Received message size that was not sane: {0}", messageSize));
							}
							// read the rest of the message.
							string message = ASCIIEncoding.Unicode.GetString(reader.ReadBytes(System.Convert.ToInt32(messageSize)));
							// and log it.
							ILog logger = LogManager.GetLogger(hdr);
							logger.Debug(message);
						}
						catch (EndOfStreamException e)
						{
							log.DebugFormat(string.Format("End of stream on connection from {0}", clientConnection.Socket.RemoteEndPoint), e);
							// A clean end of stream and any other failure both set the size to 0,
							// which ends the loop.
							messageSize = 0;
						}
						catch (Exception e)
						{
							log.Error(string.Format("Caught exception while handling connection from {0}.", clientConnection.Socket.RemoteEndPoint), e);
							messageSize = 0;
						}
					} while (messageSize > 0);

				}
				catch (EndOfStreamException e)
				{
					log.DebugFormat(string.Format("End of stream on connection from {0}", clientConnection.Socket.RemoteEndPoint), e);
				}
				catch (Exception e)
				{
					log.Error(string.Format("Caught exception while handling connection from {0}.", clientConnection.Socket.RemoteEndPoint), e);
				}
				finally
				{
					LogContext.ExitConnection();
				}
			}
		}
	}
}
