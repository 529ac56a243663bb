/*
 * Builds a fresh handler of type T for every call through its parameterless constructor, then lets
 * subclasses adjust it in InitializeNewMessageHandler, whose default does nothing. The context
 * argument is not handed to the handler, which receives a context later through HandleMessage.
 */
using Melvator.DrasaVio.Auth;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	/// <summary>
	/// Represents a simple message handler factory that can be defined as a generic class, reducing the
	/// amount of boilerplate code that has to be repeated.
	/// </summary>
	public class SimpleMessageHandlerFactory<T> : IMessageHandlerFactory where T : IMessageHandler, new()
	{
		#region IMessageHandlerFactory implementation
		/// <summary>
		/// Creates a new message handler.
		/// </summary>
		/// <returns>The new messaege handler instance</returns>
		/// <param name="context">The current authentication context.</param>
		public IMessageHandler CreateNewMessageHandler (IAuthContext context)
		{
			T handler = new T ();
			InitializeNewMessageHandler (handler);
			return handler;
		}
		#endregion

		/// <summary>
		/// Initializes the new message handler.
		/// </summary>
		/// <param name="messageHandler">The message handler.</param>
		protected virtual void InitializeNewMessageHandler(T messageHandler) {
			return;
		}
	}
}
