/*
 * Runs a local TCP listener that reads length-prefixed messages from each client, hands each one
 * to the MessageReceived subscriber and writes back a length-prefixed reply. Configure sets the
 * protocol, the timeouts and the port, and Start then binds the socket and arms an asynchronous
 * accept. Each accept callback queues the new connection to the thread pool and re-arms itself, so
 * one thread listens while pool threads serve clients. The syncRoot lock is shared by Start, Stop
 * and the accept callback, and it orders socket creation, closing and re-arming. Stop closes the
 * listening socket, which ends the accept loop.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using log4net;
using Melvator.DrasaVio.Logging;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Settings;
using Melvator.Configuration;
using System.Threading;

namespace Melvator.DrasaVio.Service.Connectors
{
	public class SocketConnector : IConnector, IConfigurable, IDisposable
	{
		/// <summary>
		/// Default listening port, used when the configuration has no "Port" value.
		/// </summary>
		public const int DRASAVIO_PORT = 7455;

		public static readonly ILog log = LogManager.GetLogger(typeof(SocketConnector));


		/// <summary>
		/// Replaced in Configure when a "Protocol" section exists; it is shared by every connection
		/// thread for both reading and writing.
		/// </summary>
		private DrasaVioProtocol<DrasaVioMessage> protocol = new DrasaVioProtocol<DrasaVioMessage>();
        /// <summary>
        /// Guards isRunning and listenSocket, which the caller's thread and the accept callback
        /// thread both touch.
        /// </summary>
        private object syncRoot = new object();

        // receive timeout in millisec.  Service must get first message from Client within this time
        private uint recvTimeoutMS = 30 * 1000; // 30 sec.
        
        // send timeout in millisec.  Service must not take more than this long to send a message to Client
        private uint sendTimeoutMS = 5 * 1000;  // 5 seconds.

        // an arbitrary cap on how large incoming message may be.
        private const int MAX_SANE_MESSAGE_SIZE = 32768;

		private int port = DRASAVIO_PORT;
		private Socket listenSocket = null;
		private bool isRunning = false;

		public bool IsRunning
		{
			get { return isRunning; }			
		}

		#region IConfigurable Members

		/// <summary>
		/// Call before Start, because the port is only read when the socket is bound. The timeouts
		/// are read again for each new connection. Each timeout is given in seconds and multiplied
		/// by 1000, so RecvTimeout "70" becomes 70000 ms. A value that is not a whole number makes
		/// uint.Parse throw.
		/// </summary>
		public virtual void Configure(IConfiguration config)
		{
			log.DebugFormat("Creating protocol: {0}", config["Protocol"]);
            
			if (config["Protocol"] != null)
			{
				this.protocol = ConfigUtil.CreateAndConfigure<DrasaVioProtocol<DrasaVioMessage>>(config, "Protocol");
			}

            // get service-Client socket timeouts from config file, convert to ms.
            string recv_timeout_sec = config["RecvTimeout"];
            // A missing or empty value falls back to 70 s for receiving and 5 s for sending.
            if (recv_timeout_sec == null || recv_timeout_sec == string.Empty)
                recv_timeout_sec = "70";

            string send_timeout_sec = config["SendTimeout"];
            if (send_timeout_sec == null || send_timeout_sec == string.Empty)
                send_timeout_sec = "5";

             // set timeouts
            recvTimeoutMS = 1000 * uint.Parse(recv_timeout_sec);
            sendTimeoutMS = 1000 * uint.Parse(send_timeout_sec);
            log.DebugFormat("Timeouts in ms: recv({0}) send({1})", recvTimeoutMS, sendTimeoutMS);
            port = (int)ConfigUtil.GetLong(config, "Port", DRASAVIO_PORT);
		}

		#endregion
	
		/// <summary>
		/// The protocol is initialized on every call, even when the connector is already running; a
		/// second socket is only created when it is not.
		/// </summary>
		public void Start()
		{
			log.InfoFormat("Starting connector.");
			lock (syncRoot)
			{
				InitializeProtocol();

				if (!isRunning)
				{
					CreateSocket();
					isRunning = true;
					BeginAcceptingConnections();
				}
			}
		}

		/// <summary>
		/// Closing the socket completes any pending BeginAccept, and AsyncAccept then sees
		/// isRunning false and does nothing.
		/// </summary>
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

		#region IDisposable Members
		void IDisposable.Dispose()
		{
			this.Stop();
		}


		#endregion

		#region Winsock handlers

		

		private void InitializeProtocol()
		{
			protocol.Initialize();
		}

		/// <summary>
		/// Binding to IPAddress.Loopback means only local clients can connect; a second instance on
		/// the same port (setting "Port", default 7455) fails at Bind.
		/// </summary>
		private void CreateSocket()
		{
			IPEndPoint serverAddress = new IPEndPoint(IPAddress.Loopback, port);
			log.InfoFormat("Creating socket and binding to address: {0}", serverAddress);
			listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			listenSocket.Bind(serverAddress);
		}

		private void BeginAcceptingConnections()
		{
			// The value 100 caps how many connections can wait to be accepted before new connect
			// attempts are refused.
			listenSocket.Listen(100);	// backLog value is for pending connections (e.g. right after client invokes connect, before svcr calls accept() on them
            listenSocket.BeginAccept(new AsyncCallback(AsyncAccept), null);
		}
		/// <summary>
		/// On a SocketException while running, the listener is rebuilt with Stop and then Start.
		/// Start takes the same lock again on this thread, which Monitor allows. hasError stops the
		/// finally block from re-arming the old, closed socket, because Start has already armed the
		/// new one.
		/// </summary>
		private void AsyncAccept(IAsyncResult async)
		{
			
			// Held as Stop holds it, so Stop cannot close the socket between the running check and
			// EndAccept or the re-arm.
			lock (syncRoot)
				if (isRunning)
				{
					bool hasError = false;
					try
					{
						Socket clientSocket = listenSocket.EndAccept(async);
						ClientConnection conn = new ClientConnection(clientSocket);
						LogContext.EnterConnection(conn.Id);
						log.InfoFormat("Accepted connection from {0}", clientSocket.RemoteEndPoint);
						// The client is served on a pool thread, so this callback can return
						// quickly and accept the next connection.
						ThreadPool.QueueUserWorkItem(new WaitCallback(HandleConnection), conn);
					}
					catch (SocketException se)
					{
						log.ErrorFormat("Caught socket exception in AsyncAccept: {0}, {1}", se.ErrorCode, se.ToString());
						if (isRunning)
						{
							hasError = true;
							this.Stop();
							this.Start();
						}	
					}
					finally
					{
						LogContext.ExitConnection();
						if (!hasError && isRunning)
						{
							listenSocket.BeginAccept(new AsyncCallback(AsyncAccept), null);
						}
					}
				}
		}

		/// <summary>
		/// Serves one client until its stream ends, a read times out or fails, a frame cannot be
		/// parsed or a write fails. Disposing the ClientConnection when the using block ends
		/// releases the client.
		/// </summary>
		private void HandleConnection(Object data)
		{
			using (ClientConnection client = (ClientConnection)data)
			{
				LogContext.EnterConnection(client.Id);
				try
				{
					log.DebugFormat("Handling connection from {0}", client.Socket.RemoteEndPoint);

                    // log thread pool status
                    int availableWorkerThreads, availableAsyncIOThreads;
                    ThreadPool.GetAvailableThreads(out availableWorkerThreads, out availableAsyncIOThreads);
                    int maxWorkerThreads, maxAsyncIOThreads;
                    ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxAsyncIOThreads);
                    log.DebugFormat("{0} pool threads active", maxWorkerThreads - availableWorkerThreads);


                    // The false argument means the stream does not own the socket, so the socket
                    // is released by the ClientConnection disposal instead.
                    using (NetworkStream clientStream = new NetworkStream(client.Socket, FileAccess.ReadWrite, false))
					{
                        // set send and receive timeouts
                        clientStream.ReadTimeout = (int)this.recvTimeoutMS;
                        clientStream.WriteTimeout = (int)this.sendTimeoutMS;
                                               

                        BinaryReader reader = new BinaryReader(clientStream);
						BinaryWriter writer = new BinaryWriter(clientStream);


						// The first thing we need to do is get the size of the message we're about to get.
						uint messageSize = 0;

						// messageSize is the loop condition. It stays above zero only while the
						// connection should continue, and each failure path sets it to 0. A
						// continue jumps to the condition, so end of stream and read errors close
						// the connection without sending a reply.
						do
						{
							DrasaVioMessage response;
							try
							{

								log.DebugFormat("Waiting for message size.");

								try
								{
									// The 4-byte length prefix is read by BinaryReader in
									// little-endian order, so the bytes 78 00 00 00 announce a
									// 120-byte body.
									messageSize = reader.ReadUInt32();
								}
								catch (EndOfStreamException eose)
								{
									log.DebugFormat("End of stream on connection from {0}:{1}", client.Socket.RemoteEndPoint, client.Id, eose.ToString());
									messageSize = 0;
									continue;
								}
                                catch (IOException ioe)
                                {
                                    log.WarnFormat("Timed out waiting for message size on connection from {0}:{1}", client.Socket.RemoteEndPoint, client.Id, ioe.ToString());
                                    messageSize = 0;
                                    continue;
                                }

								// A size of 40000 (over 32768) or of 0 gets an error reply, and
								// the connection then closes because messageSize is reset.
								if (messageSize > MAX_SANE_MESSAGE_SIZE || messageSize <= 0)
								{
									log.ErrorFormat("Received message size that was over our max limit: {2} from {0}:{1}", client.Socket.RemoteEndPoint, client.Id, messageSize);
									response = CreateErrorMessage(DrasaVioProtocolCodes.UnkownCommand, string.Format("Received message size that was not sane: {0} (Connection ID: {1})", messageSize, client.Id));
									messageSize = 0;
								}
								else
								{
									log.DebugFormat("Reading {0} bytes.", messageSize);
									// The body is wrapped in a read-only MemoryStream so the
									// protocol parses only this frame's bytes.
									MemoryStream messageStream = new MemoryStream(reader.ReadBytes(Convert.ToInt32(messageSize)), 0, Convert.ToInt32(messageSize), false, true);

									log.DebugFormat("Converting bytes into message.");
									DrasaVioMessage request = protocol.ReadMessage(messageStream);
									response = ProcessMessage(request);
								}
							}
							catch (DrasaVioSecureProtocolException ve)
							{
								// messageSize is left unchanged here, so after the error reply the
								// loop goes on and waits for the next message.
								log.Error(string.Format("Bad HMAC in message from {0}:{1}", client.Socket.RemoteEndPoint, client.Id), ve);
								response = CreateErrorMessage(DrasaVioProtocolCodes.BadHMAC, $"Bad HMAC. (Connection ID: {client.Id})");
							}
							catch (DrasaVioProtocolException pe)
							{
								log.Error(string.Format("Caught protocol exception while handling connection from {0}:{1}", client.Socket.RemoteEndPoint, client.Id), pe);
								response = CreateErrorMessage(DrasaVioProtocolCodes.UnkownCommand, $"Could not parse message. (Connection ID: {client.Id})");
								// A frame that cannot be parsed gets an error reply, and then the
								// connection ends.
								messageSize = 0;
							}
							catch (EndOfStreamException eose)
							{
								log.DebugFormat("End of stream on connection from {0}:{1}", client.Socket.RemoteEndPoint, client.Id, eose.ToString());
								messageSize = 0;
								continue;
							}
							catch (IOException ioe)
							{
								log.Error($"Caught IO exception while reading message from {client.Socket.RemoteEndPoint}:{client.Id}", ioe);
								messageSize = 0;
								continue;
							}
							catch (Exception e)
							{
								log.Error($"Caught exception while handling connection from {client.Socket.RemoteEndPoint}:{client.Id}", e);
								response = CreateErrorMessage(DrasaVioProtocolCodes.UnkownFailure, $"General failure. (Connection ID: {client.Id})");
								messageSize = 0;
							}

							try
							{
                                // Write the response to the message back to the output stream
                                var outputStream = new MemoryStream();
                                // The reply is serialized to memory first so its length can be
                                // sent ahead of it. A 64-byte reply goes out as a 4-byte prefix
                                // holding 64, followed by the 64 bytes.
                                protocol.WriteMessage(outputStream, response);
                                var responseBytes = outputStream.ToArray();
                                log.DebugFormat("Writing {0} bytes", responseBytes.Length);
                                writer.Write(Convert.ToUInt32(responseBytes.Length));
                                writer.Write(responseBytes);
							}
							catch (Exception e)
							{
								// A failed write sets messageSize to 0, so the loop ends and the
								// connection is closed.
								log.Error($"Caught exception while writing response to {client.Socket.RemoteEndPoint}.  Giving up on this client.", e);
								messageSize = 0;
							}
						}
						while (messageSize > 0);
					}
				}
				finally
				{
					LogContext.ExitConnection();
				}
			}
		}

		#endregion

		#region Protocol handling
		/// <summary>
		/// Builds a reply that carries only an error code and text, with no payload; the connection
		/// ID in the text matches it to the log entries.
		/// </summary>
		private DrasaVioMessage CreateErrorMessage(DrasaVioProtocolCodes errorCode, string message)
		{
			DrasaVioMessage response = new DrasaVioMessage();
			response.ErrorMessage = new DrasaVioErrorMessage();
			response.ErrorMessage.Code = (long)errorCode;
			response.ErrorMessage.Message = message;

			return response;
		}

		/// <summary>
		/// Returns null when nothing subscribes to MessageReceived. Any exception from the handler
		/// becomes an UnkownFailure reply whose text carries the connection ID from LogContext, so
		/// the details stay in the server log.
		/// </summary>
		private DrasaVioMessage ProcessMessage(DrasaVioMessage request)
		{
			DrasaVioMessage response;
			try
			{
				if (this.MessageReceived != null)
				{
					log.DebugFormat("Processing message: {0}", request);
					response = this.MessageReceived(request);
					log.DebugFormat("Message response: {0}", response);
				}
				else
				{
					response = null;
				}
			}
			catch (Exception e)
			{
				string errorMessage = $"An unexpected error occurred.  See the server logs for more information. (Error instance ID: {LogContext.ConnectionId})";
				response = new DrasaVioMessage();
				response.ErrorMessage = new DrasaVioErrorMessage();
				response.ErrorMessage.Code = (long)DrasaVioProtocolCodes.UnkownFailure;
				response.ErrorMessage.Message = errorMessage;
				log.Error($"An unhandled exception occurred while processing the request: {LogContext.ConnectionId}:{LogContext.OperationId}", e);
				
			}
			return response;
		}

		#endregion

		#region IConnector Members

		/// <summary>
		/// If several handlers subscribe, invoking the delegate returns only the result of the last
		/// one.
		/// </summary>
		public event DrasaVioMessageHandler MessageReceived;

		#endregion

        public SocketConnector()
        {
        }
	}
}
