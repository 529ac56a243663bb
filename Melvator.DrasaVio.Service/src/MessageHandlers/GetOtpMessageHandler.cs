/*
 * Hands out the current time-based one-time password of a TOTP recovery token. GetOtpRequest turns
 * the request's public ID hash into a hex lookup ID, and RetrieveKeyData loads the key record,
 * throwing for unknown, disabled or non-recovery tokens. On success the OTP is computed from the
 * stored secret and the current UTC time, then audited, and the key's counter-update timestamp is
 * written back. The key field carries the record from retrieval to generation and is released in
 * Dispose. Lookup failures become status codes rather than escaping exceptions.
 */
using System;
using System.Data;
using System.Text;

using Melvator.DrasaVio;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.Configuration;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service;
using Melvator.Util;


using YubiAuth = Melvator.YubiAuth;

using log4net;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	public class GetOtpMessageHandler : MessageHandlerBase, IMessageHandler, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(GetOtpMessageHandler));

		private const string AUDIT_SUBSYSTEM = "GetOtp";

		/// <summary>
		/// Set before retrieval so that both catch blocks can name the token in their audit
		/// entries.
		/// </summary>
		private string otpLookupId;
		private DrasaVioKey key;

		/// <summary>
		/// Domain and token type feed the checks in RetrieveKeyData, while secret and interval feed
		/// OTP generation.
		/// </summary>
		private static DrasaVioKey.Fields RETRIEVE_FIELDS = 
			DrasaVioKey.Fields.OATH_SECRET |
			DrasaVioKey.Fields.OATH_COUNTER |
			DrasaVioKey.Fields.OATH_INTERVAL |
			DrasaVioKey.Fields.TOKEN_TYPE |
			DrasaVioKey.Fields.DOMAIN |
			DrasaVioKey.Fields.ACTIVE;

		public override void Dispose()
		{
			base.Dispose();

			DisposeUtil.SafeDispose(key);
		}

		public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
		{
			base.HandleMessage(message, context);

			DrasaVioGetOtpRequest req = message.GetOtpRequestMessage;
			DrasaVioGetOtpResponse resp = GetOtpRequest(req);

			DrasaVioMessage ret = new DrasaVioMessage();
			ret.GetOtpResponseMessage = resp;

			return ret;
		}

		private DrasaVioGetOtpResponse GetOtpRequest(DrasaVioGetOtpRequest request)
		{
			log.InfoFormat("Looking up request: {0}", request);

			DrasaVioGetOtpResponse response;

			try
			{
				this.otpLookupId = YubiAuth.Hex.Encode(request.PublicIdHash);
				
				RetrieveKeyData();

				// Success
				response = new DrasaVioGetOtpResponse();
				response.Status = DrasaVioGetOtpStatus.OTP_RETURNED;
				// The digit count comes from the OathOTPLength setting, defaulting to "6". A
				// non-numeric value makes int.Parse throw, and neither catch block handles that.
				int otpLength = int.Parse(Context.Settings.GetString("OathOTPLength", "6"));
				long nextOtpValue;

				// The time step falls back to 30 seconds when the key has no interval. The
				// hex-stored secret is decoded to bytes before use.
				response.Otp = new Oath.TOTP(0, (key.OathInterval.HasValue ? key.OathInterval.Value : 30), log).GenerateTOTP(YubiAuth.Hex.Decode(key.OathSecret), DateTime.UtcNow, out nextOtpValue, otpLength);

				// Audit
				AuditLog.Success(Context, AUDIT_SUBSYSTEM, otpLookupId, "", "Successfully returned current OTP.");

				// Update state
				key.CounterUpdateTimestamp = DateTime.UtcNow;

				// Only the COUNTER_UPDATE_TIMESTAMP flag is passed, so the write is limited to
				// that field.
				Context.DataStore.StoreDrasaVioKey(otpLookupId, key, DrasaVioKey.Fields.COUNTER_UPDATE_TIMESTAMP);
			}
			catch (UnknownPublicIdException)
			{
				// Missing records and disabled records both end up here and report
				// UNKNOWN_PUBLIC_ID.
				response = new DrasaVioGetOtpResponse();
				response.Status = DrasaVioGetOtpStatus.UNKNOWN_PUBLIC_ID;

				AuditLog.Failure(Context, AUDIT_SUBSYSTEM, otpLookupId, "", "Unknown public ID.");
			}
			catch (WrongTokenTypeException)
			{
				response = new DrasaVioGetOtpResponse();
				response.Status = DrasaVioGetOtpStatus.INVALID_TOKEN_TYPE;

				// key is non-null here, because WrongTokenTypeException is only thrown after a
				// record was found.
				AuditLog.Failure(Context, AUDIT_SUBSYSTEM, otpLookupId, key.TokenType.ToString(), "Wrong token type.");
			}

			log.InfoFormat("Returning response: {0}", response);

			return response;
		}

		private void RetrieveKeyData()
		{
			key = Context.DataStore.RetrieveDrasaVioKey(otpLookupId, RETRIEVE_FIELDS);
			if (key == null) throw new UnknownPublicIdException("Unknown public ID hash: " + otpLookupId);
			// A disabled token keeps its record under the domain "{domain}-Disabled" (DisableToken).
			if (key.Domain != null && key.Domain.EndsWith("-Disabled")) throw new UnknownPublicIdException("Disabled public ID hash: " + otpLookupId);
			// A key with no recorded type also fails this test, since only TOTP_RECOVERY passes.
			if (key.TokenType != DrasaVioKey.TokenTypes.TOTP_RECOVERY) throw new WrongTokenTypeException();

			log.Debug("Retrieved key data");
		}
	}
}
