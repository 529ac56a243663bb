using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.CSALnetClient;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	/// <summary>
	/// A message handler factory whose handlers reach the domain controller's service through one
	/// CSALnet client shared by all handlers of this factory.
	/// </summary>
	public abstract class CsalNetClientMessageHandlerFactoryBase<T> : IMessageHandlerFactory where T : CsalNetClientMessageHandlerBase, new()
	{
		private readonly Client csalNetClient = new Client();

		/// <summary>
		/// Creates a new message handler that holds this factory's client.
		/// </summary>
		public IMessageHandler CreateNewMessageHandler(IAuthContext context)
		{
			T handler = new T();
			handler.SetCsalNetClientObject(csalNetClient);
			InitializeNewMessageHandler(handler);
			return handler;
		}

		protected virtual void InitializeNewMessageHandler(T messageHandler)
		{
		}
	}
}
