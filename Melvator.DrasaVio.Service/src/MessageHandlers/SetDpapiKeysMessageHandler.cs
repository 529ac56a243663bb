/*
 * Saves a user's DPAPI challenge-response data and can remove the user's global offline OATH
 * tokens. Responses are collected into two lists, one keyed by public ID hash and one by serial
 * number, with each value hex-encoded. Both lists are written in one SetDpapiKeysForUser2 call
 * together with the hex-encoded common challenge. When ClearOfflineKeys is set, the user's keys
 * are then read back, and every GLOBAL_OATH_TOTP or GLOBAL_OATH_HOTP key is removed by its public
 * ID. The reply is always an empty message.
 */
using System.Collections.Generic;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.DataStore;
using log4net;
using Melvator.YubiAuth;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    /// <summary>
    /// Factory class for <see cref="SetDpapiKeysMessageHandler"/>s.
    /// </summary>
    /// <seealso cref="MessageHandler"/>
    public class SetDpapiKeysMessageHandlerFactory : SimpleMessageHandlerFactory<SetDpapiKeysMessageHandler>
    {
    }

    /// <summary>
    /// Handles SetDpapiKeys reqeusts from the DrasaVio Service.
    /// </summary>
    public class SetDpapiKeysMessageHandler : MessageHandlerBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SetDpapiKeysMessageHandler));
        /// <inheritdoc />
        public virtual void Dispose()
        {
        }

        /// <inheritdoc />
        public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
        {
            base.HandleMessage(message, context);
            DrasaVioSetDpapiKeysRequest request = message.SetDpapiKeysRequestMessage;
            DrasaVioMessage responseMessage = new DrasaVioMessage();
            
            IList<KeyValuePair<string, string>> publicidHashResponses = new List<KeyValuePair<string, string>>();
            // A missing list yields an empty list rather than null, so the store call always
            // receives both lists.
            if (request.PublicIDHashesAndResponses != null)
            {
                foreach (DrasaVioDpapiKeyPair pair in request.PublicIDHashesAndResponses)
                {
                    // Each entry pairs the identifier's ToString text with the response in hex, so
                    // the store receives strings only.
                    publicidHashResponses.Add(new KeyValuePair<string, string>(pair.PublicIDHash.ToString(), Hex.Encode(pair.Response)));
                    log.DebugFormat("Storing expected CR for key {0}: {1}", pair.PublicIDHash, Hex.Encode(request.CommonChallenge));
                }
            }

            IList<KeyValuePair<string, string>> serialResponses = new List<KeyValuePair<string, string>>();
            if (request.SerialNumbersAndResponses != null)
            {
                foreach (DrasaVioDpapiKeyPair pair in request.SerialNumbersAndResponses)
                {
                    serialResponses.Add(new KeyValuePair<string, string>(pair.SerialNumber.ToString(), Hex.Encode(pair.Response)));
                    log.DebugFormat("Storing expected CR for key {0}: {1}", pair.SerialNumber, Hex.Encode(request.CommonChallenge));
                }
            }

            // Runs before the offline key cleanup, so the DPAPI data is already stored if removing
            // keys later throws.
            Context.DataStore.SetDpapiKeysForUser2(request.Domain, request.Username, Hex.Encode(request.CommonChallenge), serialResponses, publicidHashResponses);

            if (request.ClearOfflineKeys)
            {
                // Only token type, public ID and OATH secret are requested: the public ID is what
                // RemoveDrasaVioKey is given, and the token type decides which keys are removed.
                IList<DrasaVioKey> keys = Context.DataStore.RetrieveDrasaVioKeys(request.Username, request.Domain, DrasaVioKey.Fields.TOKEN_TYPE | DrasaVioKey.Fields.PUBLIC_ID | DrasaVioKey.Fields.OATH_SECRET);
                IList<DrasaVioKey> toDelete = new List<DrasaVioKey>();
                if (keys != null)
                {
                    foreach (DrasaVioKey drasaviokey in keys)
                    {
                        // Keys without a token type are never removed, and neither are YubiKey or
                        // other types; a null result from the store is treated as no keys.
                        if (drasaviokey.TokenType.HasValue)
                        {
                            switch (drasaviokey.TokenType.Value)
                            {
                                case DrasaVioKey.TokenTypes.GLOBAL_OATH_TOTP:
                                case DrasaVioKey.TokenTypes.GLOBAL_OATH_HOTP:
                                    toDelete.Add(drasaviokey);
                                    break;
                            }
                        }
                    }
                }
                if (toDelete.Count > 0)
                {
                    foreach (DrasaVioKey key in toDelete)
                    {
                        log.DebugFormat("Removing {0} key {1} ", key.TokenType, key.PublicId);
                        Context.DataStore.RemoveDrasaVioKey(key.PublicId);
                    }
                }
            }

            return responseMessage;
        }
    }
}
