/*
 * Supplies the shared plumbing for message handlers. HandleMessage only records the auth context
 * and returns null, so subclasses call it first, then build their own reply and read the context
 * back through the Context property. Configure always throws and Dispose does nothing, so
 * subclasses that hold resources override Dispose and still call the base.
 */
using System;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.Configuration;
using Melvator.Util;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	/// <summary>
	/// Provides a basis for creating concrete message handler classes.   Primarily,
	/// this will just save the context and give it to the subclasses.
	/// </summary>
	public abstract class MessageHandlerBase : IMessageHandler, IConfigurable
	{
		/// <summary>
		/// Null until HandleMessage runs; every handler shown here sets it as the first step of its
		/// own HandleMessage.
		/// </summary>
		private IAuthContext context;

		/// <summary>
		/// Configure this MessageHandler according to the inputs in the IConfiguration interface provided.
		/// </summary>
		/// <param name="config">Configuration.</param>
		public virtual void Configure(IConfiguration config) {
			throw new Exception ("DO NOT CALL THIS METHOD.  The method or operation is not implemented.");
		}

		/// <summary>
		/// The Message handler can handle an incoming encrypted message really in any manner they want.
		/// However, the following general rules are recommended,
		/// 	(a) Catch errors and submit them back into the messages as DrasaVioErrors.
		/// 	(b) Handle the appropriate authentication mechanisms before presenting passwords for unlocking the token.
		/// </summary>
		/// <returns>The message.</returns>
		/// <param name="message">Message.</param>
		/// <param name="context">Context.</param>
		public virtual DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
		{
			this.context = context;
			return null;
		}

		/// <summary>
		/// Perform any cleanup that may be needed after we're done with the MessageHandler.
		/// </summary>
		public virtual void Dispose() {
			return;
		}

		/// <summary>
		/// Gets the context.
		/// </summary>
		/// <value>The context.</value>
		protected IAuthContext Context { get { return context; } }
	}
}
