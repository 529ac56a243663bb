using Melvator.DrasaVio.Auth;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	/// <summary>
	/// Key request message handler factory.   Doesn't actually need much data yet
	/// but just for consistency's sake we'll have one so we can add more stuff to it
	/// later if we need to.
	/// </summary>
	public class KeyRequestMessageHandlerFactory : SimpleMessageHandlerFactory<KeyRequestMessageHandler>
	{
	}
}
