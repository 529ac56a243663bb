/*
 * Maps a token's public ID hash to a domain and username in the data store, so that later lookups
 * by that hash find the user. The handler either takes a ready 32-character hash from the request
 * or derives one from the OTP. To derive it, SplitOtp decodes the OTP's leading public ID into
 * publicIdBytes, then HashPublicId hashes that into publicIdHash; the two must run in that order
 * before the store call reads publicIdHash. The reply is always an empty message, and both success
 * and a rejected OTP are reported only to the audit log.
 */
using System;
using System.Text;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Auth;
using log4net;
using Melvator.Util;
using Melvator.Security;
using Melvator.DrasaVio.Audit;
using Melvator.YubiAuth;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    /// <summary>
    /// Handles CacheKeyMapping reqeusts from the DrasaVio Service.
    /// </summary>
    public class CacheKeyMappingMessageHandler : MessageHandlerBase
    {
        private const string AUDIT_SUBSYSTEM = "CacheKeyMapping";
        private static readonly ILog log = LogManager.GetLogger(typeof(CacheKeyMappingMessageHandler));

        /// <summary>
        /// Decoded public ID, filled by SplitOtp and read by HashPublicId; it is handed to
        /// SafeDispose in Dispose.
        /// </summary>
        private byte[] publicIdBytes;
        private String publicIdHash;

        /// <inheritdoc />
        public override void Dispose()
        {
            base.Dispose();
            DisposeUtil.SafeDispose(publicIdBytes);
        }

        /// <inheritdoc />
        public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
        {
            base.HandleMessage(message, context);
            DrasaVioCacheKeyMappingRequest request = message.CacheKeyMappingRequestMessage;

            CacheKeyMappingRequest(request);

            return new DrasaVioMessage();
        }

        /// <summary>
        /// Stores a mapping from the token's public ID hash to the requesting user.
        /// </summary>
        /// <param name="request">the cache key mapping request.</param>
        private void CacheKeyMappingRequest(DrasaVioCacheKeyMappingRequest request)
        {
            log.InfoFormat("Cache key mapping request: {0}", request);

            try
            {
                var publicIdLength = int.Parse(Context.Settings.GetString("PublicIDLength", "32"));
                // A missing hash, or one of any length other than exactly 32 characters, makes the
                // handler fall back to the OTP; only a 32-character string is passed through
                // unchanged.
                if (request.PublicIdHashString == null || request.PublicIdHashString.Length != 32)
                {
                    SplitOtp(request.OtpString);
                    HashPublicId();
                }
                else
                {
                    publicIdHash = request.PublicIdHashString;
                }

                Context.DataStore.CacheKeyMapping(publicIdHash, request.Domain, request.Username);

                AuditLog.Success(Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "key cached successfully.");
            }
            catch (YubiDecodeException)
            {
                // Only YubiDecodeException is caught, so a data store failure or a non-numeric
                // PublicIDLength setting leaves this method as an exception.
                AuditLog.Failure(Context, AUDIT_SUBSYSTEM, request.OtpString, null, "Invalid OTP string.");
            }
        }

        /// <summary>
        /// Splits the OTP into its component parts.
        /// </summary>
        /// <param name="otp">OTP.</param>
        /// <exception cref="YubiDecodeException">if OTP is invalid</exception>
        private void SplitOtp(string otp)
        {
            log.DebugFormat("Splitting OTP string.");

            var publicIdLength = int.Parse(Context.Settings.GetString("PublicIDLength", "32"));
            // With the default length of 32, a 44-character OTP keeps its first 32 characters for
            // decoding, while a null or 31-character OTP throws and ends in the audit failure
            // branch.
            if (otp == null || otp.Length < publicIdLength) throw new YubiDecodeException("OTP too short to hold a public ID.");
            publicIdBytes = ModHex.Decode(otp.Substring(0, publicIdLength))[0];
        }

        /// <summary>
        /// Computes a hash of the public ID.
        /// </summary>
        private void HashPublicId()
        {
            publicIdHash = CryptoUtil.GetPublicIDHash(publicIdBytes);
            log.DebugFormat("Computed public ID hash: {0}", publicIdHash);
        }
    }
}
