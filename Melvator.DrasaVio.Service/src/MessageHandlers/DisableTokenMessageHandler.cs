/*
 * Disables a token when its owner asks: the token is looked up by ID, its owner is checked against
 * the requester, and its domain is rewritten with a "-Disabled" suffix before being stored back.
 * Unknown tokens and tokens owned by someone else both get TOKEN_NOT_FOUND, so a caller cannot
 * tell whether a foreign token ID exists. Every outcome is audited, and the status is wrapped in
 * the reply.
 */
using System;
using Melvator.DrasaVio.Protocol;
using Melvator.Util;
using log4net;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Audit;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    /// <summary>
    /// The disable message handler will disable all types of tokens.
    /// </summary>
    public class DisableTokenMessageHandler : MessageHandlerBase
    {
        private const string AUDIT_SUBSYSTEM = "DisableToken";
        private const String DISABLE_FORMAT = "{0}-Disabled";
        private static readonly ILog log = LogManager.GetLogger(typeof(DisableTokenMessageHandler));

        /// <summary>
        /// Field set for the lookup; STORE_FIELDS passes only the DOMAIN flag on write-back, since
        /// the domain is the only value changed here.
        /// </summary>
        private static DrasaVioKey.Fields RETRIEVE_FIELDS = DrasaVioKey.Fields.DISABLE_TOKEN_RETRIEVE;
        private static DrasaVioKey.Fields STORE_FIELDS = DrasaVioKey.Fields.DOMAIN;

        /// <inheritdoc />
        public override void Dispose()
        {
            base.Dispose();
        }

        /// <inheritdoc />
        public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
        {
            base.HandleMessage(message, context);
            DrasaVioDisableTokenRequest request = message.DisableTokenRequestMessage;

            DrasaVioDisableTokenResponse response = DisableTokenRequest(request);

            return new DrasaVioMessage() { DisableTokenResponseMessage = response };
        }

        /// <summary>
        /// Disables the requested token if it belongs to the requesting user.
        /// </summary>
        /// <param name="request"></param>
        private DrasaVioDisableTokenResponse DisableTokenRequest(DrasaVioDisableTokenRequest request)
        {
            DrasaVioDisableTokenResponse response = new DrasaVioDisableTokenResponse();
            log.InfoFormat("disable request: {0}", request);

            //STEP 1: lookup key using request ID
            DrasaVioKey key = Context.DataStore.RetrieveDrasaVioKey(request.ID, RETRIEVE_FIELDS);

            if (key == null)
            {
                AuditLog.Failure(Context, AUDIT_SUBSYSTEM, request.ID, "", "Token ID not found");
                response.Status = DrasaVioDisableTokenStatus.TOKEN_NOT_FOUND;
            }
            else if (request.Domain.ToLower() != key.Domain.ToLower() || request.Username.ToLower() != key.Username.ToLower())
            {
                // Reached when the domain or username differ after both sides are lowercased, so
                // "Corp"/"Alice" still matches a key stored as "CORP"/"alice".
                AuditLog.Failure(Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Token not owned by this user");
                response.Status = DrasaVioDisableTokenStatus.TOKEN_NOT_FOUND;
            }
            else
            {
                // For a domain of "CORP" this stores "CORP-Disabled"; a later request naming
                // "CORP" then fails the owner check and gets TOKEN_NOT_FOUND.
                key.Domain = String.Format(DISABLE_FORMAT, key.Domain);
                Context.DataStore.StoreDrasaVioKey(request.ID, key, STORE_FIELDS);
                AuditLog.Success(Context, AUDIT_SUBSYSTEM, request.ID, "", "Successfully disabled token.");

                response.Status = DrasaVioDisableTokenStatus.TOKEN_DISABLED;
            }
            log.InfoFormat("Returning response: {0}", response);

            return response;
        }
    }
}
