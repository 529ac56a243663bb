/*
 * Adapts the generic message call to key requests. The base records the auth context, the
 * message's key request goes to the subclass's KeyRequested, and the response it returns is
 * wrapped in a new message as KeyResponseMessage.
 */
using Melvator.Util;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	/// <summary>
	/// Key message handler base class.
	/// </summary>
	public abstract class KeyMessageHandlerBase : MessageHandlerBase, IMessageHandler
	{
		// HandleMessage
		public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
		{
			// Must run first, because it stores the context that subclasses read through Context.
			base.HandleMessage(message, context);
			DrasaVioKeyRequest request = message.KeyRequestMessage;
			DrasaVioKeyResponse response = KeyRequested(request);
			return new DrasaVioMessage { KeyResponseMessage = response };
		}

		protected abstract DrasaVioKeyResponse KeyRequested (DrasaVioKeyRequest request);
	}
}
