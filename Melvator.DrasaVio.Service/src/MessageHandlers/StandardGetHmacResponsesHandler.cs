/*
 * Answers a challenge on behalf of all of a user's YubiKey-style keys and hands back the user's
 * global offline TOTP tokens. GetHmacResponsesRequest validates the challenge and the user name,
 * then RetrieveKeyData loads the user's keys into the keys field. RetrieveKeyData reads the
 * username and domain fields, so they must be set before it runs. For each key with a challenge
 * secret and serial number, an HMAC-SHA1 of the challenge is returned with the key's serial number
 * and public ID. Each GLOBAL_OATH_TOTP key becomes a ProvisionToken in OfflineTokens. An invalid
 * challenge or an unknown user ends as an error status with an audit entry rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.Audit;
using System.Security.Cryptography;
using Melvator.YubiAuth;
using Melvator.Util;
using log4net;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    /// <summary>
    /// Handles GetHmacResponses reqeusts from the DrasaVio Service.
    /// </summary>
    public class StandardGetHmacResponsesHandler : MessageHandlerBase
    {
        private const string AUDIT_SUBSYSTEM = "GetHmacResponses";
        private static readonly ILog log = LogManager.GetLogger(typeof(StandardGetHmacResponsesHandler));
        /// <summary>
        /// Fields loaded per key: serial number, challenge secret and public ID feed the HMAC
        /// pairs, while token type, OATH secret, interval and descriptive ID feed the offline
        /// tokens.
        /// </summary>
        private static DrasaVioKey.Fields RETRIEVE_FIELDS = DrasaVioKey.Fields.PUBLIC_ID | DrasaVioKey.Fields.CHALLENGE_SECRET | DrasaVioKey.Fields.SERIAL_NUMBER
            | DrasaVioKey.Fields.TOKEN_TYPE | DrasaVioKey.Fields.OATH_SECRET | DrasaVioKey.Fields.OATH_TOKEN_TYPE | DrasaVioKey.Fields.OATH_INTERVAL
            | DrasaVioKey.Fields.DESCRIPTIVE_ID;

        /// <summary>
        /// Per-request state: filled by GetHmacResponsesRequest and read by RetrieveKeyData and the
        /// audit calls; challenge and keys are handed to SafeDispose in Dispose.
        /// </summary>
        private String username;
        private String domain;
        private byte[] challenge;
        private IList<DrasaVioKey> keys;

        /// <inheritdoc />
        public override void Dispose()
        {
            base.Dispose();
            DisposeUtil.SafeDispose(challenge);
            DisposeUtil.SafeDispose(keys);
        }

        /// <inheritdoc />
        public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
        {
            base.HandleMessage(message, context);
            DrasaVioGetHmacResponsesRequest request = message.GetHmacResponsesRequestMessage;

            DrasaVioGetHmacResponsesResponse response = GetHmacResponsesRequest(request);

            return new DrasaVioMessage() { GetHmacResponsesResponseMessage = response };
        }

        /// <summary>
        /// Answers the challenge with the HMAC responses of the user's keys and returns the user's global offline tokens.
        /// </summary>
        /// <param name="request"></param>
        private DrasaVioGetHmacResponsesResponse GetHmacResponsesRequest(DrasaVioGetHmacResponsesRequest request)
        {
            log.InfoFormat("Looking up request: {0}", request);

            DrasaVioGetHmacResponsesResponse response;

            try
            {
                username = request.Username;
                domain = request.Domain;
                challenge = request.Challenge;
                // The challenge must hold 1 to 63 bytes; a null, empty or 64-byte challenge ends
                // as ERROR_INVALID_CHALLENGE.
                if (challenge == null || challenge.Length < 1 || challenge.Length > 63)
                {
                    throw new InvalidChallengeException();
                }

                if (username == null || username == "" || domain == null || domain == "")
                {
                    // Null or empty names are replaced by "<null>" or "<empty>", so the exception
                    // text and the failure audit entry show which value was missing, for example
                    // "Unknown user: CORP/<empty>".
                    if (username == null) username = "<null>";
                    if (username == "") username = "<empty>";
                    if (domain == null) domain = "<null>";
                    if (domain == "") domain = "<empty>";

                    throw new UnknownUserException("Unknown user: " + domain + "/" + username);
                }

                RetrieveKeyData();

                response = new DrasaVioGetHmacResponsesResponse();
                response.HmacResponsePairs = new List<DrasaVioHmacResponsePair>();
                // The success status is set before the loop and kept even when no key yields an
                // HMAC pair or an offline token.
                response.Status = DrasaVioGetHmacResponsesStatus.CHALLENGE_RESPONED;
                
                foreach (DrasaVioKey drasaVioKey in keys)
                {
                    // A key with no token type is treated as a YubiKey. It still needs both a
                    // serial number and a challenge secret; otherwise it is logged and skipped
                    // without an error.
                    if (!drasaVioKey.TokenType.HasValue || drasaVioKey.TokenType.Value == DrasaVioKey.TokenTypes.YUBIKEY)
                    {
                        if (drasaVioKey.SerialNumber.HasValue && drasaVioKey.ChallengeSecret != null)
                        {
                            log.DebugFormat("Challenging key : {0}", drasaVioKey.SerialNumber);
                            // The stored challenge secret is hex text and is decoded to become the
                            // HMAC key; the 20-byte SHA-1 result is returned as is.
                            using (HMAC hmac = new HMACSHA1(Hex.Decode(drasaVioKey.ChallengeSecret)))
                            {
                                byte[] hash = hmac.ComputeHash(challenge);
                                response.HmacResponsePairs.Add(new DrasaVioHmacResponsePair(drasaVioKey.SerialNumber.Value, drasaVioKey.PublicId, hash));
                            }
                        }
                        else
                        {
                            log.DebugFormat("Skipping key {0} without serial/challenge secret", drasaVioKey.PublicId);
                        }
                    }

                    if (drasaVioKey.TokenType.HasValue)
                    {
                        switch (drasaVioKey.TokenType.Value)
                        {
                            case DrasaVioKey.TokenTypes.GLOBAL_OATH_TOTP:
                                // OfflineTokens is created only when the first TOTP token is met,
                                // so it stays null for a user without one; a GLOBAL_OATH_HOTP key
                                // adds nothing here.
                                if (response.OfflineTokens == null) response.OfflineTokens = new List<ProvisionToken>();
                                ProvisionToken token = new ProvisionToken();
                                token.PublicId = Hex.Decode(drasaVioKey.PublicId);
                                token.DescriptiveID = drasaVioKey.DescriptiveID;
                                token.OathInterval = drasaVioKey.OathInterval;
                                token.OathSecret = Hex.Decode(drasaVioKey.OathSecret);
                                log.DebugFormat("Returning global offline oath token {0}", drasaVioKey.DescriptiveID);
                                response.OfflineTokens.Add(token);
                                break;
                        }
                    }
                }

                AuditLog.Success(Context, AUDIT_SUBSYSTEM, username, domain, "HMAC challenges responded successfully.");

            }
            catch (UnknownUserException)
            {
                // The error responses carry only a status, and their pair list is never created;
                // exceptions other than the two caught here leave the method without an audit
                // entry.
                response = new DrasaVioGetHmacResponsesResponse();
                response.Status = DrasaVioGetHmacResponsesStatus.ERROR_UNKNOWN_USER;
                AuditLog.Failure(Context, AUDIT_SUBSYSTEM, username, domain, "Unknown user.");
            }
            catch (InvalidChallengeException)
            {
                response = new DrasaVioGetHmacResponsesResponse();
                response.Status = DrasaVioGetHmacResponsesStatus.ERROR_INVALID_CHALLENGE;
                AuditLog.Failure(Context, AUDIT_SUBSYSTEM, username, domain, "Invalid challenge.");
            }

            log.InfoFormat("Returning response: {0}", response);

            return response;
        }

        /// <summary>
        /// Loads the user's keys from the data store.
        /// </summary>
        /// <exception cref="UnknownUserException">If user cannot be found in data store.</exception>
        private void RetrieveKeyData()
        {
            IList<DrasaVioKey> keys = Context.DataStore.RetrieveDrasaVioKeys(username, domain, RETRIEVE_FIELDS);

            // A null or empty key list is reported as an unknown user, so an existing user with no
            // keys gets the same status as a missing user.
            if (keys == null || keys.Count == 0)
            {
                throw new UnknownUserException("Unknown user: " + domain + "\\" + username);
            }

            // The field is assigned only after the check, so keys stays unset when the user is
            // unknown.
            this.keys = keys;
            log.DebugFormat("Retrieved key data for user {0}/{1}", domain, username);
        }
    }
}
