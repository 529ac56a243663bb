/*
 * Provisions hardware tokens for users. Each request is keyed by a hash of its normalized public
 * ID, and the stored token record under that hash is loaded. ProvisionRequest then picks one of
 * five paths from the request's subtype, AES key and OTP, and from whether a record exists. The
 * paths are: bind an unowned key to a user, replace or remove the user's password hash, register a
 * token proven by its first OTP, re-wrap AES keys, or create a new Yubi or OATH record.
 * Per-request state lives in instance fields that ProvisionRequest fills before any path runs, so
 * an instance holds one request's state. The domain-controller variant inherits every path but
 * refuses the AES key reset.
 */
using log4net;
using System;
using System.Collections.Generic;
using Melvator.DrasaVio.Audit;
using Melvator.Util;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.YubiAuth;
using Melvator.Security;

namespace Melvator.DrasaVio.Service.MessageHandlers {
    /// <summary>
    /// Builds a handler that behaves like the standard one except on the AES key reset path.
    /// </summary>
    public class DomainControllerProvisioningHandlerFactory : SimpleMessageHandlerFactory<DomainControllerProvisioningHandler> {
    }

    public class StandardProvisioningMessageHandlerFactory : SimpleMessageHandlerFactory<StandardProvisioningMessageHandler> {
    }

    /// <summary>
    /// ProvisionRequest must run first, because every path reads the request, publicIdHash and
    /// userData fields it sets. Subclasses may override any of the protected virtual paths.
    /// </summary>
    public class StandardProvisioningMessageHandler : ProvisioningMessageHandlerBase {
        private static readonly ILog log = LogManager.GetLogger (typeof (StandardProvisioningMessageHandler));

        protected const string AUDIT_SUBSYSTEM = "OtpProvisioning";

        /// <summary>
        /// Set by ProvisionRequest. Its BootstrapOperation may be rewritten there before any path
        /// reads it.
        /// </summary>
        protected DrasaVioProvisionRequest request;

        /// <summary>
        /// Storage key for the token record, computed in HashPublicId. Data-store lookups and
        /// writes for the token use this value rather than the raw public ID.
        /// </summary>
        protected string publicIdHash;

        /// <summary>
        /// Loaded by RetrieveUserData, and null when no record is stored. The paths that create a
        /// record replace it with a fresh object, and Dispose releases whichever object it holds
        /// last.
        /// </summary>
        protected DrasaVioKey userData;

        /// <summary>
        /// Password hash record about to be written. CreateHashData may replace it with the stored
        /// one.
        /// </summary>
        protected DrasaVioHash hashData;

        public override void Dispose () {
            DisposeUtil.SafeDispose (userData);

            base.Dispose ();
        }

        protected override DrasaVioProvisionResponse ProvisionRequest (DrasaVioProvisionRequest request) {
            this.request = request;
            // The hash must exist before the lookup, and the lookup must happen before dispatch,
            // since the branches below test userData.
            HashPublicId ();
            RetrieveUserData ();

            // An unset bootstrap choice is treated as CONTINUE. As a result, successful paths add
            // the user to the bootstrap list unless the request named another operation.
            if (this.request.BootstrapOperation == DrasaVioBootstrapOperation.BOOTSTRAP_NONE) {
                this.request.BootstrapOperation = DrasaVioBootstrapOperation.BOOTSTRAP_CONTINUE;
            }

            DrasaVioProvisionResponse response;

            // Branches are tested in order. A request with both an AES key and an OTP initializes
            // an existing token, and one with only an OTP updates the password hash. One with
            // neither resets a stored key or sets up a new token; for example, a non-ASSOCIATE
            // subtype with no AES key, no OTP and a stored record goes to
            // ResetAesKeyForExistingToken.
            if (request.SubType == DrasaVioProvisionSubType.ASSOCIATE || request.SubType == DrasaVioProvisionSubType.INIT_AND_ASSOCIATE) {
                if (userData != null) {
                    log.Debug ("Switch AssociateExistingKey");
                    response = AssociateExistingKey ();
                }
                else {
                    response = new DrasaVioProvisionResponse ();
                    response.Status = DrasaVioProvisionStatus.KEY_NOT_FOUND;
                }
            }
            else if (request.AesKey == null && request.Otp != null) {
                log.Debug ("Switch UpdatePasswordHash");
                // Changing a password hash needs a stored record to check the login against, so an
                // unknown public ID gets KEY_NOT_FOUND.
                response = userData != null ? UpdatePasswordHash () : new DrasaVioProvisionResponse { Status = DrasaVioProvisionStatus.KEY_NOT_FOUND };
            }
            else if (request.Otp != null) {
                log.Debug ("Switch InitializeExistingToken");
                response = InitializeExistingToken ();
            }
            else if (userData != null) {
                log.Debug ("Switch ResetAesKeyForExistingToken");
                response = ResetAesKeyForExistingToken ();
            }
            else {
                log.Debug ("Switch SetUpNewToken");
                response = SetUpNewToken ();
            }

            return response;
        }

        /// <summary>
        /// Binds a stored, unowned key to the requesting user. With INIT_AND_ASSOCIATE it also
        /// saves the password hash and returns the token's private ID, decoded from the OTP.
        /// </summary>
        protected virtual DrasaVioProvisionResponse AssociateExistingKey () {
            // Set so that StoreUserData addresses the record by the same hash it was loaded with.
            userData.PublicId = publicIdHash;
            DrasaVioProvisionResponse response;

            try {
                // A username or domain already on the record marks the key as owned. The exception
                // is caught below and becomes ALREADY_PROVISIONED before any key data is written.
                if (userData.Username != null || userData.Domain != null) {
                    AuditLog.Failure (Context, AUDIT_SUBSYSTEM, ModHex.Encode (request.PublicId), request.Domain, "This key is already associated to a user");
                    log.DebugFormat ("User {0}/{1} tried to associate to key {2} which is already associated to user {3}/{4}", request.Domain, request.Username, ModHex.Encode (request.PublicId), userData.Domain, userData.Username);
                    throw new AuthenticationException ("Tried to associate to an already associated key");
                }

                userData.Domain = request.Domain;
                userData.Username = request.Username;

                response = new DrasaVioProvisionResponse ();
                response.Status = DrasaVioProvisionStatus.SUCCESS;

                if (request.SubType == DrasaVioProvisionSubType.INIT_AND_ASSOCIATE) {
                    // Both values must be present and non-empty. Otherwise the ArgumentException
                    // leaves this method uncaught, and the username and domain set above are never
                    // stored.
                    if (request.PasswordHash != null && request.PasswordHash.Length != 0 && request.Otp != null && request.Otp.Length != 0) {
                        hashData = new DrasaVioHash ();
                        hashData.Username = request.Username;
                        hashData.Domain = request.Domain;
                        hashData.PasswordHash = Hex.Encode (request.PasswordHash);
                        CreateHashData ();

                        byte[] aesBlock, publicId;
                        YubiTokenDecoder.SplitYubiString (request.Otp, out publicId, out aesBlock);

                        log.DebugFormat ("Decrypting user AES key.");
                        // The stored key is unwrapped with the protection key from this request,
                        // so that key must be the one the record was wrapped with for the OTP to
                        // decode.
                        AesKey aesKey = CryptoUtil.UnwrapAes128KeyWithAes128 (Hex.Decode (userData.AesKey), 16, GetAesProtectionKey ());

                        log.DebugFormat ("Decrypting and decoding OTP.");
                        var yubiToken = new YubiTokenDecoder (aesKey).Decode (publicIdHash, ModHexClass.Welcome, aesBlock);

                        using (yubiToken) {
                            yubiToken.OtpData.GetWorkingData (out var otpData);

                            byte[] uniqueIdBytes;
                            using (otpData) {
                                uniqueIdBytes = ByteUtil.GetBytes (otpData.uniqueId);
                            }

                            response.PrivateId = new byte[6];
                            // Six bytes starting at index 2 of the unique ID's bytes form the
                            // private ID. ConstrainedCopy throws if fewer than eight bytes exist,
                            // and then the association is not stored.
                            Array.ConstrainedCopy (uniqueIdBytes, 2, response.PrivateId, 0, response.PrivateId.Length);
                        }
                    }
                    else {
                        throw new ArgumentException ("This operation requires an OTP and plain password hash");
                    }
                }

                // Stored once the OTP and password hash have passed, so a failed request leaves no
                // association behind.
                StoreUserData (DrasaVioKey.Fields.Username | DrasaVioKey.Fields.Domain);

                // Bootstrap enrolment follows only once the association has been stored.
                if (response.Status == DrasaVioProvisionStatus.SUCCESS) {
                    AuditLog.Success (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Token associated.");

                    if (request.BootstrapOperation == DrasaVioBootstrapOperation.BOOTSTRAP_CONTINUE) {
                        Context.DataStore.AddUserToBootstrap (request.Username, request.Domain);
                    }
                }
            }
            catch (AuthenticationException) {
                response = new DrasaVioProvisionResponse ();
                response.Status = DrasaVioProvisionStatus.ALREADY_PROVISIONED;
            }

            return response;
        }

        /// <summary>
        /// Only the AES key, username and domain are requested. Paths that need other fields or
        /// other records fetch them again.
        /// </summary>
        private void RetrieveUserData () {
            log.DebugFormat ("Retrieving user data for public ID: {0}", publicIdHash);
            userData = Context.DataStore.RetrieveDrasaVioKey (publicIdHash, DrasaVioKey.Fields.AESKey | DrasaVioKey.Fields.Username | DrasaVioKey.Fields.Domain);
        }

        private void CreateUserData () {
            log.DebugFormat ("Creating new user data for public ID: {0}", userData.PublicId);
            // Writes every field except YubiUID and OathSecret.
            Context.DataStore.CreateDrasaVioKey (userData.PublicId, userData, DrasaVioKey.Fields.All & ~(DrasaVioKey.Fields.YubiUID | DrasaVioKey.Fields.OathSecret));
        }

        private void CreateHashData () {
            // Password hashes are keyed by username and domain, not by token, so all of a user's
            // tokens share one hash record.
            DrasaVioHash existingHashData = Context.DataStore.RetrieveHash (hashData.Username, hashData.Domain);

            if (existingHashData == null) {
                log.DebugFormat ("Creating new hash data for {0}\\{1}", hashData.Domain, hashData.Username);
                Context.DataStore.CreateHash (hashData);
            }
            else {
                // An existing record is rewritten through UpdatePasswordHash, whose user check
                // passes because userData already names the request's user. Its response is
                // discarded, and an empty request hash there removes the record instead of
                // replacing it.
                hashData = existingHashData;
                UpdatePasswordHash ();
            }
        }

        protected void StoreUserData (DrasaVioKey.Fields fieldsToStore) {
            log.DebugFormat ("Storing user data for public ID: {0}", userData.PublicId);
            // Only the fields named in the mask are written, to the record addressed by
            // userData.PublicId.
            Context.DataStore.StoreDrasaVioKey (this.userData.PublicId, this.userData, fieldsToStore);
        }

        private void HashPublicId () {
            string publicIdHex = Hex.Encode (this.request.PublicId);

            if (log.IsDebugEnabled) {
                log.DebugFormat ("Hashing public ID: {0}", publicIdHex);
            }

            // The ID is hex-encoded, normalized with ModHexClass.Welcome, decoded back to bytes
            // and then hashed. IDs that normalize to the same bytes therefore map to one record.
            this.publicIdHash = CryptoUtil.GetPublicIDHash (Hex.Decode (YubiTokenDecoder.NormalizePublicId (publicIdHex, ModHexClass.Welcome)));

            log.DebugFormat ("Computed public ID hash: {0}", this.publicIdHash);
        }

        protected AesKey GetAesProtectionKey () {
            byte[] key;
            // A null or empty supplied key falls back to the token's own public ID bytes as the
            // key material.
            if (request.AesProtectionKey != null && request.AesProtectionKey.Length != 0) {
                if (log.IsDebugEnabled) {
                    log.Debug ("Using supplied AES protection key.");
                }

                key = request.AesProtectionKey;
            }
            else {
                if (log.IsDebugEnabled) {
                    log.DebugFormat ("No AES protection key supplied  Using public ID: {0}", Hex.Encode (request.PublicId));
                }

                key = request.PublicId;
            }

            // Each call builds a new key object; callers that wrap it in using dispose it.
            return new ProtectedAesKey (key, false);
        }

        protected virtual DrasaVioProvisionResponse SetUpNewToken () {
            DrasaVioTokenType tokenType = request.TokenType;
            // The listed OTP token types are stored as OATH records. Every other type, including
            // unknown values, is set up as a Yubi token.
            switch (tokenType) {
                case DrasaVioTokenType.DRASAVIO_OTP:
                case DrasaVioTokenType.DRASAVIO_OTP_WINDOWS_RESET_TOKEN:
                case DrasaVioTokenType.DRASAVIO_OTP_WINDOWS_OFFLINE_TOKEN:
                case DrasaVioTokenType.DRASAVIO_OTP_WINDOWS_GLOBAL_OFFLINE_TOKEN:
                    return SetUpNewOathToken ();
                default:
                    return SetUpNewYubiToken ();
            }
        }

        protected virtual DrasaVioProvisionResponse SetUpNewYubiToken () {
            log.Info ("Setting up new token.");

            using (AesKey protectionKey = GetAesProtectionKey ()) {
                userData = new DrasaVioKey ();
                userData.PublicId = publicIdHash;
                // The plain AES key from the request is kept only in wrapped, hex-encoded form.
                // The protection key is disposed when the block ends, after wrapping is done.
                userData.AesKey = Hex.Encode (CryptoUtil.WrapAes128KeyWithAes128 (request.AesKey, protectionKey));
                userData.Username = request.Username;
                userData.Domain = request.Domain;
                userData.OtpCounter = 0;
                userData.Timestamp = 0;

                if (request.ChallengeResponseSecret != null && request.ChallengeResponseSecret.Length != 0) {
                    userData.ChallengeSecret = Hex.Encode (request.ChallengeResponseSecret);
                }

                // Zero means no serial was sent, so the field keeps the new object's value; any
                // other value is narrowed to int.
                if (request.SerialNumber != 0L) {
                    userData.SerialNumber = (int)request.SerialNumber;
                }
            }

            CreateUserData ();

            // Only null skips the hash, so an empty array still goes on to CreateHashData.
            if (request.PasswordHash != null) {
                hashData = new DrasaVioHash ();
                hashData.Username = request.Username;
                hashData.Domain = request.Domain;
                hashData.PasswordHash = Hex.Encode (request.PasswordHash);
                CreateHashData ();
            }

            AuditLog.Success (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "New token provisioned.");

            if (request.BootstrapOperation == DrasaVioBootstrapOperation.BOOTSTRAP_CONTINUE) {
                Context.DataStore.AddUserToBootstrap (request.Username, request.Domain);
            }

            return new DrasaVioProvisionResponse () { Status = DrasaVioProvisionStatus.SUCCESS };
        }

        /// <summary>
        /// Creates an OATH record under the public ID hash, or answers ALREADY_PROVISIONED when one
        /// exists. The exception is a global offline token already held by the same user, which is
        /// deleted and created again.
        /// </summary>
        protected virtual DrasaVioProvisionResponse SetUpNewOathToken () {
            log.Info ("Setting up new oath token.");

            var response = new DrasaVioProvisionResponse ();

            userData = new DrasaVioKey ();
            // Fetched separately because userData was just replaced, and only the owner fields are
            // needed for the check.
            var userDataExisting = Context.DataStore.RetrieveDrasaVioKey (publicIdHash, DrasaVioKey.Fields.Username | DrasaVioKey.Fields.Domain);
            if (userDataExisting != null) {
                log.InfoFormat ("Oath token already exists {0}\\{1}", userDataExisting.Domain, userDataExisting.Username);
                // For other token types an existing record is audited as a failure. For a global
                // offline token whose stored domain and username equal the request's, ignoring
                // case, the record is removed and userDataExisting is cleared. The block below
                // then recreates it and overwrites the status with SUCCESS. A global token held by
                // another user gets ALREADY_PROVISIONED with no audit entry.
                if (request.TokenType != DrasaVioTokenType.DRASAVIO_OTP_WINDOWS_GLOBAL_OFFLINE_TOKEN) {
                    AuditLog.Failure (Context, AUDIT_SUBSYSTEM, userDataExisting.Username, userDataExisting.Domain, "Key already associated.");
                }
                else {
                    if (userDataExisting.Domain.Equals (request.Domain, StringComparison.InvariantCultureIgnoreCase) &&
                        userDataExisting.Username.Equals (request.Username, StringComparison.InvariantCultureIgnoreCase)) {
                        log.InfoFormat ("Global offline token used to be assigned to another user. Forget that record and re-setup it");
                        Context.DataStore.RemoveDrasaVioKey (publicIdHash);
                        userDataExisting = null;
                    }
                }

                response.Status = DrasaVioProvisionStatus.ALREADY_PROVISIONED;
            }

            if (userDataExisting == null) {
                userData.PublicId = publicIdHash;
                userData.AesKey = "00000000000000000000000000000000";
                userData.Username = request.Username;
                userData.Domain = request.Domain;
                userData.OtpCounter = 0;
                userData.Timestamp = 0;
                userData.OathSecret = Hex.Encode (request.OathSecret);
                userData.OathDrift = request.OathDrift;
                userData.TokenType = request.TokenType;

                // The mask writes every listed field from the new object, even those the request
                // left unset, such as DescriptiveID and OathInterval below.
                DrasaVioKey.Fields fieldsToStore = DrasaVioKey.Fields.PublicID |
                    DrasaVioKey.Fields.DescriptiveID |
                    DrasaVioKey.Fields.Username |
                    DrasaVioKey.Fields.Domain |
                    DrasaVioKey.Fields.CurrentCount |
                    DrasaVioKey.Fields.Timestamp |
                    DrasaVioKey.Fields.AesKey |
                    DrasaVioKey.Fields.OathSecret |
                    DrasaVioKey.Fields.OathDigits |
                    DrasaVioKey.Fields.OathDrift |
                    DrasaVioKey.Fields.OathInterval |
                    DrasaVioKey.Fields.TokenType;

                if (request.DescriptiveID != null) {
                    userData.DescriptiveID = request.DescriptiveID;
                }

                if (request.OathInterval.HasValue) {
                    userData.OathInterval = request.OathInterval.Value;
                }

                Context.DataStore.CreateDrasaVioKey (userData.PublicId, userData, fieldsToStore);
                AuditLog.Success (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, string.Format ("New {0} token provisioned.", request.TokenType.ToString ()));

                if (request.BootstrapOperation == DrasaVioBootstrapOperation.BOOTSTRAP_CONTINUE) {
                    Context.DataStore.AddUserToBootstrap (request.Username, request.Domain);
                }

                response.Status = DrasaVioProvisionStatus.SUCCESS;
            }

            return response;
        }

        /// <summary>
        /// The login must match the stored owner, ignoring case under the current culture, or the
        /// answer is LOGIN_FAILED. After that, it either replaces this token's AES key or re-wraps
        /// all of the user's keys under a new protection key.
        /// </summary>
        protected virtual DrasaVioProvisionResponse ResetAesKeyForExistingToken () {
            log.Info ("Resetting AES key for existing token.");

            DrasaVioProvisionResponse response;

            try {
                if (string.Compare (request.Username, userData.Username, StringComparison.CurrentCultureIgnoreCase) != 0 ||
                    string.Compare (request.Domain, userData.Domain, StringComparison.CurrentCultureIgnoreCase) != 0) {
                    AuditLog.Failure (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Login did not match token public ID.");
                    log.DebugFormat ("Login did not match public ID.");
                    throw new AuthenticationException ("Login did not match public ID.");
                }

                // Set so that StoreUserData writes back to the record loaded under this hash.
                userData.PublicId = publicIdHash;

                // A supplied key replaces only this token's AES key, and the counter and timestamp
                // are written back as zero along with it.
                if (request.AesKey != null && request.AesKey.Length != 0) {
                    log.DebugFormat ("Resetting to brand new AES key.");

                    using (AesKey protectionKey = GetAesProtectionKey ()) {
                        userData.AesKey = Hex.Encode (CryptoUtil.WrapAes128KeyWithAes128 (request.AesKey, protectionKey));
                        userData.OtpCounter = 0;
                        userData.Timestamp = 0;
                    }

                    StoreUserData (DrasaVioKey.Fields.AESKey | DrasaVioKey.Fields.CurrentCount | DrasaVioKey.Fields.Timestamp);

                    AuditLog.Success (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Token reset to new AES key.");
                }
                else {
                    log.DebugFormat ("Re-encrypting old AES key with AES protection key.");

                    // Every key the owner holds is loaded, not just this token's, so the whole set
                    // moves from AesProtectionKey to UpdateAesProtectionKey in one request.
                    IList<DrasaVioKey> oldKeys = Context.DataStore.RetrieveDrasaVioKeys (userData.Username, userData.Domain, DrasaVioKey.Fields.PublicID | DrasaVioKey.Fields.AESKey);

                    log.DebugFormat ("Re-encrypting {0} AES keys for user {1}\\{2} with new AES protection keys.", oldKeys.Count, userData.Domain, userData.Username);

                    using (AesKey updateProtectionKey = new ProtectedAesKey (request.UpdateAesProtectionKey, false))
                    using (AesKey existingProtectionKey = new ProtectedAesKey (request.AesProtectionKey, false)) {
                        foreach (DrasaVioKey retrievedUserData in oldKeys) {
                            log.DebugFormat ("Re-encrypting for public ID: {0}", retrievedUserData.PublicId);

                            // The unwrapped key is unprotected only long enough to read KeyBytes
                            // for re-wrapping. It is protected again before the using block
                            // disposes it.
                            using (AesKey tempKey = CryptoUtil.UnwrapAes128KeyWithAes128 (Hex.Decode (retrievedUserData.AesKey), 16, existingProtectionKey)) {
                                tempKey.Unprotect ();
                                retrievedUserData.AesKey = Hex.Encode (CryptoUtil.WrapAes128KeyWithAes128 (tempKey.KeyBytes, updateProtectionKey));
                                tempKey.Protect ();
                            }

                            log.DebugFormat ("Storing re-encrypted AES key for public ID: {0}", retrievedUserData.PublicId);
                            // Each key is written as soon as it is re-wrapped. An exception
                            // partway through leaves earlier keys under the new protection key and
                            // later ones under the old.
                            Context.DataStore.StoreDrasaVioKey (retrievedUserData.PublicId, retrievedUserData, DrasaVioKey.Fields.AESKey);
                        }
                    }

                    AuditLog.Success (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Existing AES keys protected with new key.");
                }

                response = new DrasaVioProvisionResponse ();
                response.Status = DrasaVioProvisionStatus.SUCCESS;
            }
            catch (AuthenticationException) {
                response = new DrasaVioProvisionResponse ();
                response.Status = DrasaVioProvisionStatus.LOGIN_FAILED;
            }

            return response;
        }

        /// <summary>
        /// Registers a token not yet in the store from its first OTP. The OTP is decoded with the
        /// request's plain AES key, and its counters and timestamp seed the record before it is
        /// written.
        /// </summary>
        protected virtual DrasaVioProvisionResponse InitializeExistingToken () {
            log.Info ("Initializing existing token.");

            DrasaVioProvisionResponse response;

            try {
                // A record under this hash means the token is already registered, so nothing is
                // written.
                if (userData != null) {
                    log.Info ("Key already associated.");
                    AuditLog.Failure (Context, AUDIT_SUBSYSTEM, userData.Username, userData.Domain, "Key already associated.");

                    response = new DrasaVioProvisionResponse ();
                    response.Status = DrasaVioProvisionStatus.ALREADY_PROVISIONED;
                }
                else {
                    userData = new DrasaVioKey ();

                    byte[] aesBlock, publicId;
                    YubiTokenDecoder.SplitYubiString (request.Otp, out publicId, out aesBlock);

                    // A decode failure throws YubiDecodeException before CreateUserData runs, so
                    // an invalid OTP leaves no record and yields INVALID_DATA.
                    YubiToken yubiToken = new YubiTokenDecoder (new ProtectedAesKey (request.AesKey, false)).Decode (publicIdHash, ModHexClass.Welcome, aesBlock);

                    using (yubiToken) {
                        yubiToken.OtpData.GetWorkingData (out var otpData);

                        using (otpData) {
                            // The session counter goes above the low eight bits and the use
                            // counter fills them. For example, session 3 with use 5 gives (3 << 8)
                            // | 5 = 773.
                            userData.OtpCounter = (otpData.sessionCounter << 8) | otpData.useCounter;
                            userData.Timestamp = Convert.ToInt32 (otpData.timestamp);
                        }
                    }

                    userData.PublicId = publicIdHash;
                    userData.AesKey = Hex.Encode (CryptoUtil.WrapAes128KeyWithAes128 (request.AesKey, GetAesProtectionKey ()));
                    userData.Username = request.Username;
                    userData.Domain = request.Domain;

                    CreateUserData ();

                    if (request.PasswordHash != null) {
                        hashData = new DrasaVioHash ();
                        hashData.Username = request.Username;
                        hashData.Domain = request.Domain;
                        hashData.PasswordHash = Hex.Encode (request.PasswordHash);
                        CreateHashData ();
                    }

                    AuditLog.Success (Context, AUDIT_SUBSYSTEM, userData.Username, userData.Domain, "Token initialized into DrasaVio.");

                    if (request.BootstrapOperation == DrasaVioBootstrapOperation.BOOTSTRAP_CONTINUE) {
                        Context.DataStore.AddUserToBootstrap (userData.Username, userData.Domain);
                    }

                    response = new DrasaVioProvisionResponse ();
                    response.Status = DrasaVioProvisionStatus.SUCCESS;
                }
            }
            catch (YubiDecodeException) {
                AuditLog.Failure (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Invalid OTP.");

                response = new DrasaVioProvisionResponse ();
                response.Status = DrasaVioProvisionStatus.INVALID_DATA;
            }

            return response;
        }

        /// <summary>
        /// Replaces or removes the user's password hash. It is reached from dispatch when only an
        /// OTP is sent, and from CreateHashData when a hash record already exists.
        /// </summary>
        protected virtual DrasaVioProvisionResponse UpdatePasswordHash () {
            log.Info ("Preparing to update password hash.");

            DrasaVioProvisionResponse response;

            try {
                // The stored key's owner must match the request ignoring case, or the result is
                // LOGIN_FAILED with nothing changed.
                if (string.Compare (request.Username, userData.Username, StringComparison.CurrentCultureIgnoreCase) != 0 || string.Compare (request.Domain, userData.Domain, StringComparison.CurrentCultureIgnoreCase) != 0) {
                    AuditLog.Failure (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Login did not match token public ID.");
                    log.DebugFormat ("Login did not match public ID {0}\\{1} {2}\\{3}", request.Domain, request.Username, userData.Domain, userData.Username);
                    throw new AuthenticationException ("Login did not match public ID.");
                }

                // Removing hash record if input is null or empty
                if (request.PasswordHash == null || request.PasswordHash.Length == 0) {
                    log.Info ("Removing password hash record.");
                    Context.DataStore.RemoveHash (request.Username, request.Domain);
                    AuditLog.Success (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Removed password hash record.");
                }
                else {
                    log.Info ("Updating password hash on existing record.");
                    string hashHexString = Hex.Encode (request.PasswordHash);
                    // Looked up by the stored owner's name, which equals the request's up to case
                    // after the check above. A missing record is created rather than treated as an
                    // error.
                    DrasaVioHash hashToUpdate = Context.DataStore.RetrieveHash (userData.Username, userData.Domain);
                    if (hashToUpdate == null) {
                        Context.DataStore.CreateHash (new DrasaVioHash { Username = userData.Username, Domain = userData.Domain, PasswordHash = hashHexString });
                    }
                    else {
                        hashToUpdate.PasswordHash = hashHexString;
                        Context.DataStore.StoreHash (hashToUpdate);
                    }
                    AuditLog.Success (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Updated password hash record.");
                }

                response = new DrasaVioProvisionResponse ();
                response.Status = DrasaVioProvisionStatus.SUCCESS;
            }
            catch (AuthenticationException) {
                response = new DrasaVioProvisionResponse ();
                response.Status = DrasaVioProvisionStatus.LOGIN_FAILED;
            }

            return response;
        }
    }

    /// <summary>
    /// Keeps every standard path except the AES key reset, which always answers LOGIN_FAILED
    /// without touching the store.
    /// </summary>
    public class DomainControllerProvisioningHandler : StandardProvisioningMessageHandler {
        private static readonly ILog log = LogManager.GetLogger (typeof (DomainControllerProvisioningHandler));

        protected override DrasaVioProvisionResponse ResetAesKeyForExistingToken () {
            return new DrasaVioProvisionResponse () { Status = DrasaVioProvisionStatus.LOGIN_FAILED };
        }
    }
}
