/*
 * Stores one UPN-to-account mapping per message. The request's Store entry supplies the UPN,
 * domain and username, which are passed to the data store's CacheUPNMapping and then recorded as a
 * successful audit entry. The reply is always an empty message.
 */
using System;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.Security;
using Melvator.Util;
using Melvator.YubiAuth;
using log4net;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	/// <summary>
	/// Set UPN map message handler.   This handler allows for fiddling with the
	/// UPN mappings in the back end store.
	/// </summary>
	public class SetUPNMapMessageHandler : MessageHandlerBase
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(SetUPNMapMessageHandler));

		private const String AUDIT_SUBSYSTEM = "SetUPNMap";

		public override void Dispose ()
		{
			base.Dispose ();
		}

		/// <summary>
		/// Handles the message.
		/// </summary>
		/// <returns>The message.</returns>
		/// <param name="message">Message.</param>
		/// <param name="context">Context.</param>
		public override DrasaVioMessage HandleMessage ( DrasaVioMessage message, IAuthContext context)
		{
			base.HandleMessage(message, context);

			DrasaVioSetUPNMapRequest request = message.SetUPNMapRequest;
			SetUPNMapRequest (request);

			// The reply carries no payload, so a failure inside SetUPNMapRequest shows up only as
			// an exception.
			return new DrasaVioMessage();
		}

		/// <summary>
		/// Applies the UPN map request.
		/// </summary>
		/// <param name="request">Request.</param>
		private void SetUPNMapRequest(DrasaVioSetUPNMapRequest request) {
			log.InfoFormat ("Request: {0}", request);

			Context.DataStore.CacheUPNMapping (request.Store.UPN,
				request.Store.Domain, request.Store.Username);

			// The audit is written only after CacheUPNMapping returns, so a throwing store leaves
			// no success entry.
			AuditLog.Success (Context, AUDIT_SUBSYSTEM, request.Store.Username, request.Store.Domain, "Successfully stored UPN mapping");
		}
	}
}
