/*
 * Routes a provisioning message. The base records the auth context, the message's provision
 * request goes to the subclass's ProvisionRequest, and the response it returns is wrapped in a new
 * message as ProvisionResponseMessage.
 */
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.Util;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	/// <summary>
	/// Base class for a message handler that implements DrasaVio/C provisioning functions.
	/// </summary>
	public abstract class ProvisioningMessageHandlerBase : MessageHandlerBase, IMessageHandler
	{
		// HandleMessage
		public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
		{
			// Must precede the subclass call so that Context is set when ProvisionRequest runs.
			base.HandleMessage(message, context);
			DrasaVioProvisionRequest request = message.ProvisionRequestMessage;
			DrasaVioProvisionResponse response = ProvisionRequest(request);
			return new DrasaVioMessage { ProvisionResponseMessage = response };
		}


		protected abstract DrasaVioProvisionResponse ProvisionRequest (DrasaVioProvisionRequest request);
	}
}
