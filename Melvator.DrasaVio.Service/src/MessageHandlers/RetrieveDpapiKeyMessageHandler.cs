/*
 * Looks up DPAPI key material for a user or for a token. A request that names a user only learns
 * whether that user has any DPAPI keys and gets no key data back. Otherwise the key is searched
 * first by the hashed public ID of a YubiKey OTP and then by the token's serial number. A hit
 * returns the owner and the challenge, plus the encrypted key and the expected response when they
 * are stored, each decoded from hex. The handler keeps the passed auth context in its own field
 * and reads the data store through it.
 */
using System;
using System.Security.Cryptography;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Auth;
using log4net;
using Melvator.DrasaVio.DataStore;
using Melvator.Util;
using Melvator.Security;
using Melvator.YubiAuth;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    /// <summary>
    /// Factory class for <see cref="RetrieveDpapiKeyMessageHandler"/>s.
    /// </summary>
    /// <seealso cref="MessageHandler"/>
    public class RetrieveDpapiKeyMessageHandlerFactory : SimpleMessageHandlerFactory<RetrieveDpapiKeyMessageHandler>
    {
    }

    /// <summary>
    /// Handles RetrieveDpapiKey reqeusts from the DrasaVio Service.
    /// </summary>
    public class RetrieveDpapiKeyMessageHandler : MessageHandlerBase
    {
        private static ILog log = LogManager.GetLogger(typeof(RetrieveDpapiKeyMessageHandler));

        /// <summary>
        /// Set at the start of every HandleMessage call; every data store access in HandleMessage
        /// goes through it.
        /// </summary>
        private IAuthContext context;

        /// <inheritdoc />
        public virtual void Dispose()
        {
        }

        /// <inheritdoc />
        public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
        {
            this.context = context;
            DrasaVioRetrieveDpapiKeyRequest request = message.RetrieveDpapiKeyRequestMessage;
            DrasaVioMessage responseMessage = new DrasaVioMessage();
            DrasaVioRetrieveDpapiKeyResponse response = new DrasaVioRetrieveDpapiKeyResponse();
            responseMessage.RetrieveDpapiKeyResponseMessage = response;

            // A non-empty username short-circuits the lookup: the OTP and serial number are
            // ignored. The reply carries only the echoed domain and username with KEY_FOUND, or
            // UNKNOWN_KEY when ListDpapiKeys returns no entries.
            if (request.Username != null && request.Username != "")
            {
                //Check if user has a key
                if (this.context.DataStore.ListDpapiKeys(request.Domain, request.Username).Count > 0)
                {
                    response.Domain = request.Domain;
                    response.Username = request.Username;
                    response.Status = DrasaVioRetrieveDpapiKeyStatus.KEY_FOUND;
                    return responseMessage;
                }
                else
                {
                    response.Status = DrasaVioRetrieveDpapiKeyStatus.UNKNOWN_KEY;
                    return responseMessage;
                }
            }

            DrasaVioDpapiKey key = null;
            AuthUtil.ParsedOTPData otpData;
            // Only an OTP that parses and is classed as YUBIKEY is hashed. Other OTP types, a
            // parse failure, or a hash with no stored key all fall through to the serial-number
            // lookup.
            if (!String.IsNullOrEmpty(request.OtpString) && AuthUtil.TryParseOTPAndCredentials(context.Settings, request.OtpString, null, out otpData))
            {
                if (otpData.otp_type == AuthUtil.OTPType.YUBIKEY)
                {
                    key = this.context.DataStore.RetrieveDpapiKey(HashPublicId(otpData.otp_string_short));
                }
            }
            if (key == null)
            {
                // The serial number's ToString text is the lookup key, the same form
                // SetDpapiKeysMessageHandler uses when storing serial entries.
                key = this.context.DataStore.RetrieveDpapiKey(request.SerialNumber.ToString());
            }

            if (key != null)
            {
                response.Domain = key.Domain;
                response.Username = key.Username;
                response.Challenge = Hex.Decode(key.Challenge);
                // The encrypted key and expected response are optional in the store and are left
                // unset on the reply when missing, whereas Challenge is always decoded.
                if (key.EncryptedKey != null)
                {
                    response.EncryptedKey = Hex.Decode(key.EncryptedKey);
                }
                if (key.Response != null)
                {
                    response.Response = Hex.Decode(key.Response);
                    log.DebugFormat("Retrieving expected CR for key {0}: {1}", key.SerialNumber, key.Challenge);
                }

                response.Status = DrasaVioRetrieveDpapiKeyStatus.KEY_FOUND;
                return responseMessage;
            }
            else
            {
                response.Status = DrasaVioRetrieveDpapiKeyStatus.UNKNOWN_KEY;
                return responseMessage;
            }
        }

        #region OTP Logic
        /// <summary>
        /// Executes the public ID hash logic (splits OTP and hashes up public ID).
        /// </summary>
        /// <param name="otp">OTP.</param>
        /// <returns>padded, hashed public ID of OTP.</returns>
        private string HashPublicId(string otp)
        {
            log.DebugFormat("Splitting OTP string.");

            // The ModHex class comes from the first single class that classification yields. It is
            // reused for both normalizing and decoding the public ID, so both steps read the
            // characters the same way.
            ModHexClass hexclass = ModHex.SingleClasses(ModHex.Classify(otp))[0];
            string tokenId, code;
            YubiTokenDecoder.SplitYubiString(otp, out tokenId, out code);
            return CryptoUtil.GetPublicIDHash(ModHex.Decode(YubiTokenDecoder.NormalizePublicId(tokenId, hexclass), hexclass));
        }
        #endregion
    }
}
