/*
 * Pairs an accepted socket with a new GUID string used as its Id; Dispose closes the socket with a
 * five-second timeout and clears it, so later calls do nothing.
 */
using System;
using System.Net.Sockets;

namespace Melvator.DrasaVio.Service.Connectors
{
	public class ClientConnection : IDisposable
	{
		private Socket socket;
		private string connectionId;

		public ClientConnection(Socket socket)
		{
			connectionId = Guid.NewGuid().ToString();
			this.socket = socket;
		}

		public Socket Socket
		{
			get { return socket; }
		}

		public String Id
		{
			get { return connectionId; }
		}

		// implement IDisposable.
		public void Dispose()
		{
			//dispose managed and unmanaged resources
			if (this.socket != null)
			{
				this.socket.Close(5);
				this.socket = null;
			}
		}
	}
}
