/*
 * Returns the stored PIN hash and its length for a domain and username pair. The data store either
 * yields a record, which is copied into a PIN_HASH_RETURNED response, or null, which gives
 * NO_PIN_CONFIGURED. Both outcomes are audited.
 */
using System;

using Melvator.DrasaVio;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.Configuration;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service;

using log4net;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	public class GetUserPinMessageHandler : MessageHandlerBase, IMessageHandler, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(GetUserPinMessageHandler));

		private const string AUDIT_SUBSYSTEM = "GetUserPin";

		public override void Dispose()
		{
			base.Dispose();
		}

		public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
		{
			base.HandleMessage(message, context);

			DrasaVioGetUserPinRequest req = message.GetUserPinRequestMessage;
			DrasaVioGetUserPinResponse resp = GetUserPinRequest(req);

			DrasaVioMessage ret = new DrasaVioMessage();
			ret.GetUserPinResponseMessage = resp;

			return ret;
		}


		private DrasaVioGetUserPinResponse GetUserPinRequest(DrasaVioGetUserPinRequest request)
		{
			log.InfoFormat("Looking up request: {0}", request);

			DrasaVioGetUserPinResponse response;

			// A null result is the only signal for "no PIN". Store exceptions are not caught here
			// and propagate out of HandleMessage.
			DrasaVioUserPin pin = Context.DataStore.RetrieveUserPin(request.Domain, request.Username);
			response = new DrasaVioGetUserPinResponse();
			if (pin != null)
			{
				response.Status = DrasaVioGetUserPinStatus.PIN_HASH_RETURNED;
				// Hash and length are copied exactly as stored, and no hashing or comparison
				// happens here.
				response.Hash = pin.Hash;
				response.Length = pin.Length;

				// Audit
				AuditLog.Success(Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Successfully returned user pin hash.");
			}
			else
			{
				// Hash and Length stay unset on this path.
				response.Status = DrasaVioGetUserPinStatus.NO_PIN_CONFIGURED;

				AuditLog.Failure(Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "No user pin hash found.");
			}

			log.InfoFormat("Returning response: {0}", response);

			return response;
		}
	}
}
