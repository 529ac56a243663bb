/*
 * Wraps the subclass's settings answer in a reply message after the base records the context. It
 * copies the request's MayCache flag onto the reply only when that flag is true.
 */
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.Protocol;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	/// <summary>
	/// Base class for a message handler that implements DrasaVio/C settings functions.
	/// </summary>
	public abstract class SettingsMessageHandlerBase : MessageHandlerBase, IMessageHandler
	{
		/// <summary>
		/// Handles the message.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <param name="context">Context.</param>
		public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
		{
			base.HandleMessage(message, context);
			DrasaVioSettingsRequest request = message.SettingsRequestMessage;
			DrasaVioSettingsResponse response = SettingsRequested(request);
			DrasaVioMessage msg = new DrasaVioMessage { SettingsResponseMessage = response };
			// Only a true flag is carried over; otherwise msg keeps its default value.
			if (message.MayCache) {
				msg.MayCache = true;
			}
			return msg;
		}

		/// <summary>
		/// Handles a settings request.
		/// </summary>
		/// <returns>The response.</returns>
		/// <param name="request">Request.</param>
		protected abstract DrasaVioSettingsResponse SettingsRequested (DrasaVioSettingsRequest request);
	}
}
