using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using log4net;
using log4net.Util;

using Melvator.DrasaVio.AccessControl;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Util;

using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.Protocol;

using Melvator.Configuration;
using Melvator.Security;
using Melvator.Util;

using Melvator.YubiAuth;
using Melvator.Oath;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    /// <summary>
    /// This handler validates OTPs against the user records held in the DrasaVio data store.
    /// </summary>
    public class StandardValidationHandler : MessageHandlerBase, IMessageHandler
    {

        private static readonly ILog log = LogManager.GetLogger(typeof(StandardValidationHandler));
        private const string AUDIT_SUBSYSTEM = "OtpValidation";

        // Description of attributes that will be retrieved when checking a Yubikey OTP.
        private static DrasaVioKey.Fields RETRIEVE_FIELDS_YUBIKEY = DrasaVioKey.Fields.AesKey |
            DrasaVioKey.Fields.OtpCounter |
            DrasaVioKey.Fields.Username |
            DrasaVioKey.Fields.Domain |
            DrasaVioKey.Fields.Timestamp |
            DrasaVioKey.Fields.CounterUpdateTimestamp |
            DrasaVioKey.Fields.TokenType |
            DrasaVioKey.Fields.LastReplayOpenSourceSymbolic |
            DrasaVioKey.Fields.LastReplayOpenSourceIP;

        // Description of attributes that will be retrieved when checking a OATH OTP.
        private static DrasaVioKey.Fields RETRIEVE_FIELDS_OATH = DrasaVioKey.Fields.OtpCounter |
            DrasaVioKey.Fields.Username |
            DrasaVioKey.Fields.Domain |
            DrasaVioKey.Fields.PublicId |
            DrasaVioKey.Fields.OathSecret |
            DrasaVioKey.Fields.OathInterval |
            DrasaVioKey.Fields.OathDrift |
            DrasaVioKey.Fields.DescriptiveID |
            DrasaVioKey.Fields.CounterUpdateTimestamp |
            DrasaVioKey.Fields.TokenType |
            DrasaVioKey.Fields.LastValidOtp |
            DrasaVioKey.Fields.TokenAlgorithm |
            DrasaVioKey.Fields.LastReplayOpenSourceSymbolic |
            DrasaVioKey.Fields.LastReplayOpenSourceIP;

        // Description of attributes to update after a Yubikey OTP is validated.
        private static DrasaVioKey.Fields STORE_FIELDS_YUBIKEY = DrasaVioKey.Fields.OtpCounter |
            DrasaVioKey.Fields.CounterUpdateTimestamp |
            DrasaVioKey.Fields.TokenType |
            DrasaVioKey.Fields.LastReplayOpenSourceSymbolic |
            DrasaVioKey.Fields.LastReplayOpenSourceIP;

        // Description of attributes to update after a local OATH OTP is validated.
        // For local tokens, we track the token counter.
        private static DrasaVioKey.Fields STORE_FIELDS_LOCALOATH = DrasaVioKey.Fields.OtpCounter |
            DrasaVioKey.Fields.OathDrift |
            DrasaVioKey.Fields.CounterUpdateTimestamp |
            DrasaVioKey.Fields.TokenType |
            DrasaVioKey.Fields.LastValidOtp |
            DrasaVioKey.Fields.LastReplayOpenSourceSymbolic |
            DrasaVioKey.Fields.LastReplayOpenSourceIP;

        // Description of attributes to store after a OATH token is discovered
        // during Okta validation; it is added to the DrasaVio data store
        private static DrasaVioKey.Fields PROVISION_FIELDS_OKTA = DrasaVioKey.Fields.Username |
            DrasaVioKey.Fields.Domain |
            DrasaVioKey.Fields.DescriptiveID |
            DrasaVioKey.Fields.TokenType;

        // Description of attributes to update after a OKTA OTP is validated.
        // for okta tokens we track the last valid OTP
        private static DrasaVioKey.Fields STORE_FIELDS_OKTA = DrasaVioKey.Fields.CounterUpdateTimestamp |
            DrasaVioKey.Fields.TokenType |
            DrasaVioKey.Fields.LastValidOtp |
            DrasaVioKey.Fields.LastReplayOpenSourceSymbolic |
            DrasaVioKey.Fields.LastReplayOpenSourceIP;

        /// <summary>
        /// This dictionary maps DrasaVio key ID (handle) to a list of one or more
        /// active validation window objects.
        /// </summary>
        private IDictionary<string, IList<ReplayWindow>> replayWindows;

        /// <summary>
        /// Use this lock to control access to the replay windows dictionary.
        /// </summary>
        private ReaderWriterLockSlim replayWindowsLock;

        /// <summary>
        /// This contains a cached list of the matching replay specs for the given validation
        /// context (source, source ip, and context constraints).
        /// </summary>
        private IList<ReplaySpec> matchingReplaySpecs;

        /// <summary>
        /// This is the YubiKey public ID bytes, as decoded from the 
        /// supplied OTP material.
        /// </summary>
        private byte[] publicIdBytes;

        /// <summary>
        /// This is the portion of the OTP material being validated that was encrypted by
        /// the YubiKey hardware using the user's AES key.
        /// </summary>
        private byte[] aesEncryptedSecretOtpBytes;

        /// <summary>
        /// This is a string by which an OTP can be uniquely identified.
        /// It will correspond 1 to 1 with unique encypted OTP materials, but not with
        /// decrypted OTP materials.
        /// </summary>
        private string otpUniqueId;

        /// <summary>
        /// This is a string by which an OTP can be roughly identified as being in a certain session.
        /// For YubiKey OTPs, it's the high portion of the session/use counter.
        /// For OATH, it's the OTP itself.
        /// </summary>
        private string otpUniqueSessionId;

        /// <summary>
        /// This contains the user's AES decryption key.
        /// </summary>
        private AesKey userAesKey;

        /// <summary>
        /// This is the validation request logon level.
        /// </summary>
        private DrasaVioLogonLevel logonLevel;

        /// <summary>
        /// This is a string describing the source of the validation request.
        /// It can be used to identify source systems for purposes of configuring
        /// differential replay behavior.
        /// </summary>
        private string source;

        /// <summary>
        /// This is the source IP of the validation request, if supplied.
        /// </summary>
        private IPAddress sourceIP;

        /// <summary>
        /// This is the key by which we can look up the DrasaVio key or keys
        /// for this OTP.  It is a hash of the YubiKey public ID for YubiKey OTPs, and
        /// the username otherwise.
        /// </summary>
        private string otpLookupID;

        /// <summary>
        /// This is where the correlated user data is stored after successful lookup.
        /// </summary>
        private DrasaVioKey userData;

        /// <summary>
        /// This is where the correlated user data is stored after successful lookup.
        /// This list is used when the user is found to have multiple tokens of which
        /// any one can successfully authenticate.
        /// </summary>
        private IList<DrasaVioKey> userDatas;

        /// <summary>
        /// This is a flag that determines whether the updated user data need
        /// be saved to the server when validation is succesfuly completed.
        /// </summary>
        private bool userDataUpdated;

        AuthUtil.ParsedOTPData parsed;

        /// <summary>
        /// This contains the decrypted and parsed decoded OTP.
        /// </summary>
        private YubiToken token;

        /// <summary>
        /// This is an optional restriction, from the request, to only match certain tokens.
        /// If this is null or an empty list, the default token types are used.
        /// </summary>
        private List<DrasaVioTokenType> restrictToTokenTypes;

        /// <summary>
        /// Ensures that the Okta API error gets logged only once per handler lifetime.
        /// </summary>
        private bool _loggedOktaError = false;

        /// <summary>
        /// Handles graceful disposal of one time use data.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            DisposeUtil.SafeDispose(publicIdBytes);
            DisposeUtil.SafeDispose(userAesKey);

            DisposeUtil.SafeDispose(userData);
        }

        /// <summary>
        /// Used by the manager to correlate one or more open validation windows for this handler
        /// instance.
        /// </summary>
        /// <param name="replayWindows"></param>
        internal void InitializeReplayWindows(IDictionary<string, IList<ReplayWindow>> replayWindows, ReaderWriterLockSlim replayWindowsLock)
        {
            this.replayWindows = replayWindows;
            this.replayWindowsLock = replayWindowsLock;
        }

        /// <summary>
        /// Called by the service to handle an DrasaVioMessage containing a validation request.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
        {
            base.HandleMessage(message, context);

            DrasaVioValidationRequest request = message.ValidationRequestMessage;
            DrasaVioValidationResponse response = ValidateRequest(request);

            DrasaVioMessage responseMessage = new DrasaVioMessage();
            responseMessage.ValidationResponseMessage = response;

            // Only failed responses may be cached; a cached success would let the same OTP through
            // again without the replay checks.
            if (message.MayCache && response.Status != DrasaVioValidationStatus.Success)
            {
                responseMessage.MayCache = true;
            }

            return responseMessage;
        }

        /// <summary>
        /// This property resolves the username to include in the response.
        /// For YubiKey OTPs it is the username on the user record we found based on the key.
        /// For OATH tokens it is the username on the first candidate record.
        /// </summary>
        private string ResponseUsername
        {
            get
            {
                switch(parsed.otp_type)
                {
                    case AuthUtil.OTPType.OTPTYPE_YUBIKEY: return userData.Username;
                    // OATH lookups may leave userDatas empty only on the JIT path, and that path
                    // reaches here only after a token matched, so index 0 exists on success.
                    case AuthUtil.OTPType.OTPTYPE_OATH: return userDatas[0].Username;
                    default:
                        throw new NotImplementedException("Can't determine username for this OTP type");
                }
            }
        }

        /// <summary>
        /// This property resolves the domain to include in the response.
        /// For YubiKey OTPs it is the domain on the user record we found based on the key.
        /// For OATH tokens it is the domain on the first candidate record.
        /// </summary>
        private string ResponseDomain
        {
            get
            {
                switch (parsed.otp_type)
                {
                    case AuthUtil.OTPType.OTPTYPE_YUBIKEY: return userData.Domain;
                    case AuthUtil.OTPType.OTPTYPE_OATH: return userDatas[0].Domain;
                    default:
                        throw new NotImplementedException("Can't determine domain for this OTP type");
                }
            }
        }

        /// <summary>
        /// This private method handles validation of an OTP.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private DrasaVioValidationResponse ValidateRequest(DrasaVioValidationRequest request)
        {
            log.InfoFormat("Validating request: {0}", request);

            // This is the strategy to use when checking OTP values.			
            if (request.Strategy == DrasaVioValidationStrategy.NotProvided)
            {
                request.Strategy = DrasaVioValidationStrategy.ValidateNoStateChange;
            }

            // If the client has specified other classes of tokens to restrict checking to, grab the list
            if(request.RestrictToTokenTypes != null && request.RestrictToTokenTypes.Count > 0)
            {
                restrictToTokenTypes = request.RestrictToTokenTypes;
            }
            else // no restriction provided, we use the default token types
            {
                // With no restriction all four default classes are allowed; the filter in
                // RetrieveUserData still runs on this list.
                restrictToTokenTypes = new List<DrasaVioTokenType>();
                restrictToTokenTypes.Add(DrasaVioTokenType.Local);
                restrictToTokenTypes.Add(DrasaVioTokenType.Yubi);
                restrictToTokenTypes.Add(DrasaVioTokenType.Oath);
                restrictToTokenTypes.Add(DrasaVioTokenType.Okta);
            }

            DrasaVioValidationResponse response;
            try
            {
                // The byte form is always read as a YubiKey OTP and goes through no username
                // normalization.
                if (request.Otp != null && request.Otp.Length > 0)
                {
                    request.OtpString = ModHex.Encode(request.Otp);
                    log.DebugFormat("Input otp in old (bytes) mode: {0}", request.OtpString);
                    parsed.otp_type = AuthUtil.OTPType.OTPTYPE_YUBIKEY;
                    parsed.otp_string = request.OtpString;
                }
                else if (request.OtpString != null && request.OtpString.Length > 0)
                {
                    log.DebugFormat("Input otp in new (string) mode: {0}", request.OtpString);
                    AuthUtil.TryParseOTPAndCredentials(Context, request.OtpString, null, out parsed);

                    if (parsed.otp_type == AuthUtil.OTPType.OTPTYPE_YUBIKEY)
                    {
                        request.Otp = ModHex.Decode(parsed.otp_string_short)[0];
                        if (!string.IsNullOrEmpty(parsed.username))
                        {
                            string normalizedDomain, normalizedUsername, normalizedUPN, normalizedFqdnDomain;
                            Context.Settings.NormalizeUsername(Context.PrimaryDomainName, parsed.username, out normalizedDomain, out normalizedUsername, out normalizedUPN, out normalizedFqdnDomain);
                            // The username is rewritten so that later lookups and the logged
                            // otp_string use the normalized form.
                            if (normalizedUsername != parsed.username)
                            {
                                log.DebugFormat("Rewriting otp_string to {0}", parsed.otp_string);
                                parsed.username = normalizedUsername;
                                parsed.otp_string = normalizedUsername + "-" + parsed.otp_string_short;
                            }
                        }
                    }
                    else if (parsed.otp_type == AuthUtil.OTPType.OTPTYPE_OATH)
                    {
                        string normalizedDomain, normalizedUsername, normalizedUPN, normalizedFqdnDomain;
                        Context.Settings.NormalizeUsername(Context.PrimaryDomainName, parsed.username, out normalizedDomain, out normalizedUsername, out normalizedUPN, out normalizedFqdnDomain);
                        if (normalizedUsername != parsed.username)
                        {
                            log.DebugFormat("Rewriting otp_string to {0}", parsed.otp_string);
                            parsed.username = normalizedUsername;
                            parsed.otp_string = normalizedUsername + "-" + parsed.otp_string_short;
                        }
                    }
                }

                if (parsed.otp_type == AuthUtil.OTPType.OTPTYPE_UNKNOWN)
                {
                    // ArgumentException is caught below and reported as
                    // InvalidOtpSuppliedClientError.
                    throw new ArgumentException("Unrecognized or missing OTP string {0}", request.OtpString);
                }

                // Order matters: SplitOtp sets publicIdBytes, which SetLookupId hashes, and
                // RetrieveUserData needs otpLookupID.
                SplitOtp(request.Otp);
                SetLookupId();
                RetrieveUserData();

                logonLevel = request.LogonLevel;
                source = request.Source;
                if (request.SourceIP != null)
                {
                    // Source addresses are turned into IPv6 form so that IPv4 and mapped forms
                    // match the same replay windows and IP ranges.
                    sourceIP = NetUtil.To6(new IPAddress(request.SourceIP));
                }

                if (request.AesProtectionKey != null && request.AesProtectionKey.Length > 0)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("AES protection key provided: {0} bytes",
                            request.AesProtectionKey.Length);
                    }

                    // The request key, when given, takes precedence; otherwise the public id bytes
                    // serve as the key that unwraps the stored AES key.
                    userAesKey = new AesKey(request.AesProtectionKey);
                }
                else if (publicIdBytes != null)
                {
                    log.DebugFormat("No AES protection key provided.  Using public id.");
                    userAesKey = new AesKey(publicIdBytes);
                }
                else
                {
                    log.Debug("No AES protection key or public id provided.");
                }

                DecryptOtp();

                CheckToken(request.Strategy);

                StoreUserData();

                response = new DrasaVioValidationResponse();
                response.Username = this.ResponseUsername;
                response.Domain = this.ResponseDomain;

                // Failure to resolve the FQDN leaves FQDNDomain unset but does not fail the
                // validation.
                try
                {
                    response.FQDNDomain = Context.Settings.GetFqdnDomain(response.Domain);
                }
                catch(Exception ex)
                {
                    log.DebugFormat("{0} caught from GetFqdnDomain; assuming it's harmless.", ex.GetType().ToString());
                }

                // normalize safely if possible
                string newDomain, newUsername, UPN, fqdnDomain;
                Context.Settings.NormalizeUsername(response.Domain, response.Username, out newDomain, out newUsername, out UPN, out fqdnDomain);
                response.Domain = newDomain;
                response.Username = newUsername;
                response.UPN = UPN;

                response.Status = DrasaVioValidationStatus.Success;
                if (parsed.otp_type == AuthUtil.OTPType.OTPTYPE_YUBIKEY)
                {
                    UnprotectedYubiToken workingToken;
                    token.OtpData.GetWorkingData(out workingToken);

                    byte[] idBytes;
                    using (workingToken)
                    {
                        idBytes = ByteUtil.GetBytes(workingToken.uniqueId);
                    }

                    // Six bytes starting at offset 2 of the token's uniqueId are returned as the
                    // private id.
                    response.PrivateId = new byte[6];
                    Array.ConstrainedCopy(idBytes, 2, response.PrivateId, 0, response.PrivateId.Length);
                }

                // Tell the caller what kind of user this resolved to.
                if( Context.DataStore.RetrieveHash(response.Username, response.Domain) != null)
                {
                    response.UserType = DrasaVioUserType.Local;
                }
                else
                {
                    response.UserType = DrasaVioUserType.Remote;
                }

                AuditLog.Success(Context, AUDIT_SUBSYSTEM,
                    ResponseUsername, ResponseDomain,
                    String.Format("OTP validated successfully.\n{0}\nType: {1}", 
                    parsed.otp_string_short, userData == null? DrasaVioKey.TokenTypes.Unknown : userData.TokenType));
            }
            catch (UnknownPublicIdException)
            {
                response = new DrasaVioValidationResponse();
                response.Status = DrasaVioValidationStatus.NoMatchingRecord;

                AuditLog.Failure(Context, AUDIT_SUBSYSTEM, 
                    request.OtpString, null, 
                    "Record not found for public ID.");
            }
            catch (ReplayException)
            {
                response = new DrasaVioValidationResponse();
                response.Status = DrasaVioValidationStatus.Replay;

                // ResponseUsername reads userData or userDatas[0]; both are set before CheckToken,
                // the only source of ReplayException.
                AuditLog.Warn(Context, AUDIT_SUBSYSTEM, 
                    ResponseUsername, ResponseDomain,
                    "Replay detected.");
            }
            catch (YubiDecodeException ex)
            {
                log.Debug(ex.Message);

                response = new DrasaVioValidationResponse();
                response.Status = DrasaVioValidationStatus.InvalidOtpSuppliedClientError;

                AuditLog.Failure(Context, AUDIT_SUBSYSTEM, 
                    request.OtpString, null, 
                    "Invalid OTP string.");
            }
            catch (ArgumentException ex)
            {
                log.Debug(ex.Message);

                response = new DrasaVioValidationResponse();
                response.Status = DrasaVioValidationStatus.InvalidOtpSuppliedClientError;

                AuditLog.Failure(Context, AUDIT_SUBSYSTEM, request.OtpString, null, "Invalid OTP supplied.");
            }

            log.InfoFormat("Returning response: {0}", response);
            return response;
        }

        /// <summary>
        /// Opens one or more replay windows for the current OTP, based on the replay specs
        /// configured for the given source and source IP.
        /// </summary>
        /// <param name="source">Symbolic source name from the OTP validation request.</param>
        /// <param name="sourceIP">Source IP of the validation request.</param>
        /// <param name="asOf">Open the window as of this time.</param>
        /// <param name="sameSessionOnly">Only open windows that are restricted to the same session.</param>
        private int OpenReplayWindows(string source, IPAddress sourceIP, DateTime asOf, bool sameSessionOnly=false)
        {
            // Must have a source.  If one is not provided, replay windows are disabled.
            if (source == null || source.Length <= 0)
            {
                if (sourceIP == null)
                {
                    log.Debug("Request did not specify a source. Replay window will not be opened");
                    return 0;
                }
            }

            DateTime now = DateTime.Now;
            // A future as-of time would stretch the window past its configured duration, so it is
            // clamped to now.
            if (asOf > now)
            {
                log.Debug("Requested replay window as-of time in the future; using Now instead");
                asOf = now;
            }

            // Select open windows that are appropriate for this source spec.
            IList<ReplaySpec> specs = ReplayWindowsForSource(source, sourceIP);
            List<ReplayWindow> toOpen = new List<ReplayWindow>();
            foreach (ReplaySpec spec in specs)
            {
                if (!sameSessionOnly || spec.sameSession)
                {
                    // A window is opened only if it has not already expired when measured from
                    // asOf. An inferred as-of older than the duration opens nothing.
                    DateTime expires = asOf + spec.duration;
                    if (now < expires)
                    {
                        ReplayWindow window = new ReplayWindow(spec, otpLookupID, otpUniqueId, sourceIP, asOf, otpUniqueSessionId);
                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("Opening replay window {3} for source {2},{4} ID hash: {0} Expires: {1} Session: {5} Id: {6}",
                                otpLookupID,
                                expires.ToString("F"),
                                source, spec.name, sourceIP,
                                otpUniqueSessionId,
                                otpUniqueId);
                        }

                        toOpen.Add(window);
                    }
                }
            }

            // Non-overlapped windows for this lookup id are dropped first, so a new validation
            // replaces them and only overlapped windows carry over.
            CloseReplayWindows(true);

            using (Locker.WriteLock(this.replayWindowsLock))
            {
                // Windows that survived and are not already in the new list are added back, so
                // overlapped windows are kept beside the new ones.
                if (this.replayWindows.ContainsKey(otpLookupID))
                {
                    foreach (ReplayWindow window in this.replayWindows[otpLookupID])
                    {
                        if (!toOpen.Contains(window))
                        {
                            toOpen.Add(window);
                        }
                    }
                }

                this.replayWindows[otpLookupID] = toOpen;
            }

            return toOpen.Count;
        }

        /// <summary>
        /// Closes any replay windows for the current OTP, optionally keeping the overlapped ones.
        /// </summary>
        private void CloseReplayWindows(bool keepOverlapped=false)
        {
            using (Locker.ReadLock(this.replayWindowsLock))
            {
                // The write lock is taken while the read lock is still held; Locker gives the read
                // lock up for it.
                if (this.replayWindows.ContainsKey(otpLookupID))
                {
                    using (Locker.WriteLock(this.replayWindowsLock))
                    {
                        // Checked again under the write lock in case another handler removed the
                        // entry between the two locks.
                        if (this.replayWindows.ContainsKey(otpLookupID))
                        {
                            if (keepOverlapped)
                            {
                                List<ReplayWindow> keepers = new List<ReplayWindow>();
                                foreach(ReplayWindow window in this.replayWindows[otpLookupID])
                                {
                                    if (window.IsOverlapped)
                                    {
                                        keepers.Add(window);
                                    }
                                }

                                this.replayWindows[otpLookupID] = keepers;
                            }
                            else
                            {
                                this.replayWindows.Remove(otpLookupID);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines if the possibly-replayed OTP can be accepted because it falls
        /// within an open replay window.
        /// </summary>
        /// <returns></returns>
        private bool CheckWithinReplayWindow()
        {
            // Must have a source.  If one is not provided, replay windows are disabled.
            if (source == null || source.Length <= 0)
            {
                if (sourceIP == null)
                {
                    log.Debug("Request did not specify a source. Replay windows will not be checked");
                    return false;
                }
            }

            IList<ReplayWindow> windows;
            using (Locker.ReadLock(this.replayWindowsLock))
            {
                if (this.replayWindows.ContainsKey(otpLookupID))
                {
                    // The list is copied so that window checks run outside the lock and are not
                    // affected by concurrent opens or closes.
                    windows = new List<ReplayWindow>(this.replayWindows[otpLookupID]);
                }
                else
                {
                    return false;
                }
            }

            log.Debug("Checking replay windows.");
            foreach (ReplayWindow window in windows)
            {
                if (window.Check(otpUniqueId, Context, this.source, this.sourceIP, otpUniqueSessionId, Context.Settings))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This method compiles the list of matching ReplaySpec windows for a validation
        /// based on the validation request's source, source IP, and the configured DrasaVio settings.
        /// 
        /// Name: ReplayName_N
        /// Duration (milliseconds): ReplayMS_N
        /// Initiator duration (milliseconds): ReplayMSInitiator_N
        /// Permission SDDL: ReplayPermission_N
        /// Permission SDDL initiator subject: ReplayInitiator_N
        /// Permission IP Ranges: ReplayIPRangesPermission_N
        /// Permission IP Ranges initiator subject: ReplayIPRangesInitiator_N
        /// </summary>
        /// <param name="source"></param>
        /// <param name="sourceIP"></param>
        /// <returns></returns>
        private IList<ReplaySpec> ReplayWindowsForSource(string source, IPAddress sourceIP)
        {
            // Specs are computed once per handler instance and reused for every later call,
            // whatever source or IP those calls pass in.
            if (this.matchingReplaySpecs == null)
            {
                int index = 0;
                this.matchingReplaySpecs = new List<ReplaySpec>();

                // Local logons get a short validation cache window.
                if (this.logonLevel == DrasaVioLogonLevel.Local)
                {
                    // Local logons get an implicit window of LocalValidationCacheSeconds (default
                    // 30, so 30000 ms); 0 turns it off. A negative or non-numeric value throws
                    // from uint.Parse.
                    uint cacheTimeSec = uint.Parse(Context.Settings.GetString("LocalValidationCacheSeconds", "30"));
                    if (cacheTimeSec > 0)
                    {
                        log.DebugFormat("'local' validation cache is {0} seconds", cacheTimeSec);

                        ReplaySpec spec = new ReplaySpec() { 
                            name = "SameSourceValidationCache", 
                            duration = TimeSpan.FromMilliseconds(1000 * cacheTimeSec) 
                        };

                        this.matchingReplaySpecs.Add(spec);
                    }
                }

                try
                {
                    // We keep incrementing until we reach an index we don't
                    // have a name for.  If there's a gap, it stops.
                    while (true)
                    {
                        bool permissionMatched = false;
                        bool initiatorMatched = false;

                        // Try to get the validation window's name based on the current
                        // index.
                        string replayName = Context.Settings.GetString("ReplayName_" + index);

                        // First try to match the window based on the source name.
                        // The permission SDDL rule determines whether this source is permitted to replay,
                        // and the initiator SDDL rule determines whether this source is permitted to open
                        // the window.
                        if (source != null && source.Length > 0)
                        {
                            string permName = "ReplayPermission_" + index;

                            // Permission SDDL string
                            string permSDDL = null;

                            // See if there is a an sddl string for the permission
                            string permString = Context.Settings != null ?
                                Context.Settings.GetString(permName, permSDDL) :
                                permSDDL;

                            // Check permission sddl...
                            AccessCheckStatus permst = Context.Security.CheckAccessGranted(permString, source, Context.PrimaryDomainName);
                            if (permst == AccessCheckStatus.FatalError || permst == AccessCheckStatus.NoSuchUser)
                            {
                                log.DebugFormat("Access check for {0}\\{1} returned Unknown (User)", Context.PrimaryDomainName, source);
                            }
                            else if (permst == AccessCheckStatus.UserMayAccess)
                            {
                                log.DebugFormat("Access check for {0}\\{1} returned Access Granted", Context.PrimaryDomainName, source);
                                permissionMatched = true;
                            }
                            else
                            {
                                log.DebugFormat("Access check in {3} for {0}\\{1} returned {2}", 
                                    Context.PrimaryDomainName, source, permst, permName);
                            }

                            try
                            {
                                string initName = "ReplayInitiator_" + index;

                                // Initiator SDDL string
                                string initSDDL = null;

                                // See if there is a an sddl string for the initiator
                                string initString = Context.Settings != null ?
                                    Context.Settings.GetString(initName, initSDDL) :
                                    initSDDL;

                                // Check initiator sddl...
                                AccessCheckStatus initst = Context.Security.CheckAccessGranted(initString, source, Context.PrimaryDomainName);
                                if (initst == AccessCheckStatus.FatalError || initst == AccessCheckStatus.NoSuchUser)
                                {
                                    log.DebugFormat("Access check for {0}\\{1} returned Unknown (User)", Context.PrimaryDomainName, source);
                                }
                                else if (initst == AccessCheckStatus.UserMayAccess)
                                {
                                    log.DebugFormat("Access check for {0}\\{1} returned Access Granted", Context.PrimaryDomainName, source);
                                    initiatorMatched = true;
                                }
                                else
                                {
                                    log.DebugFormat("Access check in {3} for {0}\\{1} returned {2}", 
                                        Context.PrimaryDomainName, source, initst, initName);
                                }
                            }
                            catch (KeyNotFoundException) 
                            {
                                log.DebugFormat("This window setting {0} does not have an initiator sddl (that's ok; old format)", index.ToString());
                            }
                        }

                        // Now try to match the window based on the source ip.
                        if (!permissionMatched && sourceIP != null)
                        {
                            permissionMatched = Context.Settings.MatchesIPAddressRangeList("ReplayIPRangesPermission_" + index, sourceIP);
                        }

                        if (!initiatorMatched && sourceIP != null)
                        {
                            initiatorMatched = Context.Settings.MatchesIPAddressRangeList("ReplayIPRangesInitiator_" + index, sourceIP);
                        }

                        // We only create a replay spec if the source matched the permission or the initiator rule.
                        if (permissionMatched || initiatorMatched)
                        {
                            string msValue = Context.Settings.GetString("ReplayMS_" + index);
                            try
                            {
                                long duration = long.Parse(msValue);

                                TimeSpan? initiatorDuration = null;
                                try
                                {
                                    // ReplayMSInitiator_N is optional; a missing or bad value
                                    // leaves initiatorDuration null.
                                    long initiatorDurationMS = long.Parse(Context.Settings.GetString("ReplayMSInitiator_" + index));
                                    initiatorDuration = TimeSpan.FromMilliseconds(initiatorDurationMS);
                                }
                                catch (Exception) { }

                                ReplaySpec spec = new ReplaySpec()
                                {
                                    name = replayName,
                                    duration = TimeSpan.FromMilliseconds(duration),
                                    initiatorDuration = initiatorDuration,
                                    permissionName = "ReplayPermission_" + index,
                                    permissionMatched = permissionMatched,
                                    initiatorName = "ReplayInitiator_" + index,
                                    initiatorMatched = initiatorMatched,
                                    rangePermissionName = "ReplayIPRangesPermission_" + index,
                                    rangeInitiatorName = "ReplayIPRangesInitiator_" + index,
                                    overlapped = Context.Settings.GetString("ReplayOverlap_" + index, "false") == "true",
                                    sameSession = Context.Settings.GetString("ReplaySameSession_" + index, "false") == "true",
                                };

                                log.DebugFormat("Replay window {1} is {0}/{2} ms, overlap: {3} samesession: {4}", 
                                    duration, replayName, 
                                    initiatorDuration.HasValue ? initiatorDuration.Value.TotalMilliseconds.ToString() : "n/a",
                                    spec.overlapped, spec.sameSession);

                                this.matchingReplaySpecs.Add(spec);
                            }
                            catch (Exception ex)
                            {
                                // A missing ReplayMS_N also lands here, since its
                                // KeyNotFoundException is caught and rethrown as
                                // ConfigurationException rather than ending the loop.
                                throw new ConfigurationException(String.Format("Invalid integer in {0}{1}: {2} ({3})", "ReplayMS_", index, msValue, ex));
                            }
                        }

                        index++;
                    }
                }
                catch (KeyNotFoundException)
                {
                    log.DebugFormat("Replay setting {0} (or an associated setting) not found.", index.ToString());
                    return this.matchingReplaySpecs;
                }
            }

            return this.matchingReplaySpecs;
        }

        /// <summary>
        /// Checks whether the specified source is known and permitted to create a replay window.
        /// </summary>
        /// <returns></returns>
        private bool SourcePermitsReplays()
        {
            if (source == null || source.Length <= 0)
            {
                if (sourceIP == null)
                {
                    log.Debug("Validation request did not specify a source; no replay window possible");
                    return false;
                }
            }

            // This fills the spec cache as a side effect, so the later OpenReplayWindows call
            // reuses the same specs.
            return this.ReplayWindowsForSource(source, sourceIP).Count > 0;
        }

        /// <summary>
        /// Splits the OTP into its identifying parts: for YubiKey OTPs the public ID bytes
        /// and the AES-encrypted OTP material.
        /// </summary>
        private void SplitOtp(byte[] otpBytes)
        {
            log.DebugFormat("Splitting OTP string.");

            if (parsed.otp_type == AuthUtil.OTPType.OTPTYPE_YUBIKEY)
            {
                YubiTokenDecoder.SplitYubiString(otpBytes,
                    out this.publicIdBytes, out this.aesEncryptedSecretOtpBytes);

                this.otpUniqueId = Hex.Encode(this.aesEncryptedSecretOtpBytes);

                // The token data is not decoded yet; the session id is refined when the token is checked.
                this.otpUniqueSessionId = this.otpUniqueId; 
            }
            else if(parsed.otp_type == AuthUtil.OTPType.OTPTYPE_OATH)
            {
                // For OATH, both the unique id and the session are the OTP itself.
                this.otpUniqueId = this.otpUniqueSessionId = this.parsed.otp_string_short;
            }
        }

        /// <summary>
        /// Sets the type appropriate public lookup ID.
        /// </summary>
        private void SetLookupId()
        {
            if (parsed.otp_type == AuthUtil.OTPType.OTPTYPE_YUBIKEY)
            {
                this.otpLookupID = CryptoUtil.GetPublicIDHash(this.publicIdBytes);
            }
            else if(parsed.otp_type == AuthUtil.OTPType.OTPTYPE_OATH)
            {
                // OATH records are keyed by the lowercased username, so lookups ignore case.
                this.otpLookupID = this.parsed.username.ToLowerInvariant();
            }
        }

        private void RetrieveUserData()
        {
            log.DebugFormat("Retrieving user data for public ID: {0}", otpLookupID);

            if(parsed.otp_type == AuthUtil.OTPType.OTPTYPE_YUBIKEY)
            {
                DrasaVioKey d = this.Context.DataStore.RetrieveDrasaVioKey(this.otpLookupID, RETRIEVE_FIELDS_YUBIKEY);
                if (d == null)
                {
                    throw new UnknownPublicIdException("Unknown public ID: " + otpLookupID);
                }

                // With ValidationOnlyMyDomain, unset or "true", a key from another domain is
                // reported as an unknown public id.
                if (d.Domain.ToLowerInvariant() != this.Context.PrimaryDomainName.ToLowerInvariant()
                    && "true" == Context.Settings.GetString("ValidationOnlyMyDomain", "true"))
                {
                    throw new UnknownPublicIdException("Mismatching domain for public ID: " + otpLookupID);
                }

                this.userData = d;
                this.userDatas = null;

                log.DebugFormat("Retrieved user data for user: {0}/{1}", d.Domain, d.Username);
            }
            else if(parsed.otp_type == AuthUtil.OTPType.OTPTYPE_OATH)
            {
                // get all the tokens that have candidate public IDs (in this case, username matches)
                IList<DrasaVioKey> results = this.Context.DataStore.RetrieveDrasaVioKeys(this.otpLookupID, null, RETRIEVE_FIELDS_OATH);
                bool jit = false;

                // consider new tokens from okta, JIT provisioning
                if (results == null || results.Count == 0)
                {
                    try
                    {
                        if (Context.Settings.GetSecureString("OktaApiUrl") == "") { throw new KeyNotFoundException(); }
                        if (Context.Settings.GetSecureString("OktaApiKey") == "") { throw new KeyNotFoundException(); }

                        results = new List<DrasaVioKey>();
                        jit = true;
                    }
                    catch (Exception)
                    {
                        throw new UnknownPublicIdException("Unknown public ID: " + otpLookupID);
                    }
                }

                // Used to optionally restrict checking to only certain classes of token
                if ( restrictToTokenTypes != null )
                {
                    IList<DrasaVioKey> fresults = new List<DrasaVioKey>();
                    foreach (DrasaVioKey key in results)
                    {
                        bool included = false;
                        foreach (DrasaVioTokenType type in restrictToTokenTypes)
                        {
                            // A key with no token type passes the Local filter, since such keys
                            // are local tokens that have not yet been given a type.
                            if (type == DrasaVioTokenType.Local)
                            {
                                // local tokens have NULL token type
                                if (key.TokenType.HasValue)
                                {
                                    if (key.TokenType.Value != DrasaVioKey.TokenTypes.Local) { continue; }
                                }

                                // we got a local token or no restriction
                                fresults.Add(key);
                                included = true;
                                break;
                            }
                            else
                            {
                                if (key.TokenType.HasValue)
                                {
                                    if (key.TokenType.Value == type)
                                    {
                                        fresults.Add(key);
                                        included = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (!included) { log.DebugFormat("Excluding key {0} {1} {2} from consideration", key.PublicId, key.DescriptiveID, key.TokenType); }
                    }

                    results = fresults;
                }

                if ("true" == Context.Settings.GetString("ValidationOnlyMyDomain", "true"))
                {
                    IList<DrasaVioKey> fresults = new List<DrasaVioKey>();
                    foreach (DrasaVioKey key in results)
                    {
                        if (key.Domain.ToLowerInvariant() == this.Context.PrimaryDomainName.ToLowerInvariant())
                        {
                            fresults.Add(key);
                        }
                        else
                        {
                            log.DebugFormat("Excluding key {0} {1} {2} from consideration", key.PublicId, key.DescriptiveID, key.Domain);
                        }
                    }

                    results = fresults;
                }

                // use what we got
                this.userDatas = results;
                this.userData = null;

                // In the JIT case an empty list is allowed through, and CheckOathToken provisions
                // from Okta.
                if (!jit && userDatas.Count == 0) { throw new UnknownPublicIdException("Unknown public ID: " + otpLookupID); }
            }

            this.userDataUpdated = false;
        }

        /// <summary>
        /// Decrypts the AES-encrypted secret OTP bytes.
        /// </summary>
        private void DecryptOtp()
        {
            if(parsed.otp_type == AuthUtil.OTPType.OTPTYPE_YUBIKEY)
            {
                log.DebugFormat("Decrypting user AES key.");

                // The stored per-key AES key is unwrapped with the request key or public id key,
                // and the result decrypts the OTP.
                AesKey dataKey = CryptoUtil.UnwrapAes128KeyWithAes128(Hex.Decode(this.userData.AesKey), 16, this.userAesKey);

                log.DebugFormat("Decrypting and decoding OTP.");
                YubiTokenDecoder decoder = new YubiTokenDecoder(dataKey);
                this.token = decoder.Decode(this.otpLookupID, ModHexClass.ModHex, this.aesEncryptedSecretOtpBytes);
            }

        }

        /// <summary>
        /// Validates the decoded token OTP bytes, or throws an exception.
        /// </summary>
        private void CheckToken(DrasaVioValidationStrategy strategy)
        {
            if (parsed.otp_type == AuthUtil.OTPType.OTPTYPE_YUBIKEY)
            {
                this.CheckYubiToken(strategy);
            }
            else if(parsed.otp_type == AuthUtil.OTPType.OTPTYPE_OATH)
            {
                this.CheckOathToken(strategy);
            }
            else
            {
                throw new ArgumentException("Can't check OTP of unknown type");
            }
        }

        private void CheckYubiToken(DrasaVioValidationStrategy strategy)
        {
            log.DebugFormat("Checking OTP for validity.");

            UnprotectedYubiToken workingToken;
            this.token.OtpData.GetWorkingData(out workingToken);

            int cc;
            int icc;
            int currentCounter;

            try
            {
                // OBLITERATE key buffer after use
                using (workingToken)
                {
                    // Counter layout for comparison: low byte of sessionCounter in bits 16-23,
                    // high byte kept in bits 8-15, useCounter in the low bits. Example:
                    // sessionCounter 0x0102, useCounter 0x05 gives 0x020105, which is the layout
                    // currentCounter is rebuilt into below.
                    cc = (workingToken.sessionCounter & 0xFF) << 16
                        | (workingToken.sessionCounter & 0xFF00)
                        | workingToken.useCounter;

                    // This is the form written back to OtpCounter: sessionCounter shifted up by 8
                    // with useCounter below. Example: sessionCounter 0x0102, useCounter 0x05 gives
                    // 0x010205.
                    icc = ((workingToken.sessionCounter & 0xFFFF) << 8)
                        | workingToken.useCounter;

                    // Rebuilds the stored icc-form value into the cc layout, so that stored
                    // 0x010205 becomes 0x020105 and the two counters compare directly.
                    currentCounter =
                        (userData.OtpCounter.Value & 0x00ff0000) >> 8
                        | (((userData.OtpCounter.Value & 0x0000ff00) << 8)
                        | (userData.OtpCounter.Value & 0x000000ff));

                    // Masking off the low byte (the use counter) leaves a session-level value, so
                    // two OTPs from one session share this id even when their use counters differ.
                    this.otpUniqueSessionId = ((cc & 0xffffff00)).ToString();
                    string storedSessionToken = ((currentCounter & 0xffffff00)).ToString();
                    log.DebugFormat("Received OTP counter: {0} session {2}; Stored OTP counter: {1} session {3}", cc, currentCounter, this.otpUniqueSessionId, storedSessionToken);

                    // An equal or lower counter means this OTP, or an older one, was already
                    // accepted; it passes only through a replay window.
                    if (cc <= currentCounter)
                    {
                        bool allow;
                        if (strategy == DrasaVioValidationStrategy.ValidateAndOpenReplayWindow || strategy == DrasaVioValidationStrategy.ValidateAndOpenReplayWindowForAes)
                        {
                            // Check if we're inside an open window, accepting it if so
                            allow = false;
                            if (this.CheckWithinReplayWindow())
                            {
                                allow = true;
                            }
                            else
                            {
                                // Not found in an open window.  Let's look to see if one can be inferred from
                                // the last validation stored with this token.
                                if (Context.Settings.GetString("ReplayInfer", "false") == "true")
                                {
                                    bool isReplayed = false;
                                    bool sameSessionOnly = false;

                                    // An exact replay has the same counter; a replay within the same session
                                    // has a lower use counter but the same session.  In both cases a window is
                                    // reopened as of the time and source stored with the last validation.
                                    if (cc == currentCounter)
                                    {
                                        log.DebugFormat("No replay window is open, but counter is equal. Check for inferred window from time {0} (now it is {1}).  Last source {2},{3}",
                                            this.userData.CounterUpdateTimestamp.ToLocalTime(), DateTime.Now, userData.LastReplayOpenSourceSymbolic, userData.LastReplayOpenSourceIP != null ? userData.LastReplayOpenSourceIP.ToString() : "null");

                                        isReplayed = true;
                                    }
                                    else if (this.otpUniqueSessionId == storedSessionToken)
                                    {
                                        log.DebugFormat("Use counter went backwards ({0} to {1}) but session is equal. Check for session replay window", currentCounter & 0xFF, cc & 0xFF);
                                        isReplayed = true;
                                        sameSessionOnly = true;
                                    }

                                    if (isReplayed)
                                    {
                                        // convert the stored timestamp from UTC to local time and check the known windows
                                        if (this.OpenReplayWindows(
                                            userData.LastReplayOpenSourceSymbolic, userData.LastReplayOpenSourceIP,
                                            userData.CounterUpdateTimestamp.ToLocalTime(), sameSessionOnly) > 0)
                                        {
                                            if (this.CheckWithinReplayWindow())
                                            {
                                                allow = true;
                                            }
                                        }
                                    }
                                }
                            }

                            // The window is closed even after the replay was allowed, so a window
                            // serves one accepted replay under this strategy.
                            if (strategy == DrasaVioValidationStrategy.ValidateAndOpenReplayWindowForAes)
                            {
                                // This strategy does not keep replay windows open.
                                this.CloseReplayWindows();
                            }
                        }
                        else
                        {
                            // Other strategies never accept a replay; open windows are closed.
                            CloseReplayWindows();
                            allow = false;
                        }

                        if (allow)
                        {
                            log.DebugFormat("Replay of OTP permitted within window.");
                            return;
                        }
                        else
                        {
                            throw new ReplayException();
                        }
                    }
                    else
                    {
                        // Windows are opened only for a fresh counter under this strategy;
                        // ValidateAndOpenReplayWindowForAes never opens them.
                        if (strategy == DrasaVioValidationStrategy.ValidateAndOpenReplayWindow)
                        {
                            if (this.SourcePermitsReplays())
                            {
                                this.OpenReplayWindows(source, sourceIP, DateTime.Now);
                                this.userData.LastReplayOpenSourceSymbolic = source;
                                this.userData.LastReplayOpenSourceIP = sourceIP;
                            }
                        }

                        // Update the record with the CURRENT counter and timestamp.
                        this.userData.OtpCounter = icc;
                        this.userData.CounterUpdateTimestamp = DateTime.UtcNow;

                        // Local Yubi
                        if (!userData.TokenType.HasValue)
                        {
                            userData.TokenType = DrasaVioKey.TokenTypes.Local;
                        }

                        this.userDataUpdated = true;
                    }
                }
            }
            finally
            {
                // Clears the computed counter once checking is done, including when a
                // ReplayException is thrown.
                cc = 0;
            }
        }

        /// <summary>
        /// Tries to validate the otp_string as an OATH token.
        /// We are done as soon as a match is found among the candidate tokens.
        /// Throws a replay exception or an argument exception if no token accepts the OTP.
        /// </summary>
        private void CheckOathToken(DrasaVioValidationStrategy strategy)
        {
            log.DebugFormat("Checking OTP for validity.");

            // Defaults: a ±4 step window for known tokens, 20 for new tokens, and a 30 second TOTP
            // interval.
            int oathWindow = int.Parse(Context.Settings.GetString("OathWindow", "4"));
            int newTokenWindow = int.Parse(Context.Settings.GetString("OathWindowNew", "20"));
            bool oathTrackDrift = bool.Parse(Context.Settings.GetString("OathTrackDrift", "true"));
            int defaultTotpInterval = int.Parse(Context.Settings.GetString("OathDefaultIntervalSeconds", "30"));

            if (strategy == DrasaVioValidationStrategy.ValidateAndOpenReplayWindow || strategy == DrasaVioValidationStrategy.ValidateAndOpenReplayWindowForAes)
            {
                if (this.CheckWithinReplayWindow()) {
                    if (strategy == DrasaVioValidationStrategy.ValidateAndOpenReplayWindowForAes)
                    {
                        // see comment above about this strategy for yubikey tokens
                        this.CloseReplayWindows();
                    }
                    return;
                }
                else if (Context.Settings.GetString("ReplayInfer", "false") == "true")
                {
                    // LastValidOtp is compared with the lowercased OTP, so it must be stored in
                    // the same case to match.
                    string compareOtp = this.parsed.otp_string_short.ToLower();
                    foreach (DrasaVioKey key in this.userDatas)
                    {
                        if (compareOtp == key.LastValidOtp)
                        {
                            if (this.OpenReplayWindows(key.LastReplayOpenSourceSymbolic, key.LastReplayOpenSourceIP, key.CounterUpdateTimestamp.ToLocalTime(), false) > 0)
                            {
                                if (this.CheckWithinReplayWindow())
                                {
                                    log.DebugFormat("No replay window is open, but current OTP matches Last Valid otp. Opened window as of time {0} (now it is {1})", 
                                        key.CounterUpdateTimestamp.ToLocalTime(), DateTime.Now);
                                    // Setting userData makes the response fields and any store
                                    // refer to the replayed key.
                                    this.userData = key;
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                CloseReplayWindows();
            }
            
            bool tryAgain = false;
            bool oktaUnavailable = false;
            do
            {
                foreach (DrasaVioKey candidate in userDatas)
                {
                    // Okta tokens are checked by asking Okta.
                    if (!oktaUnavailable && candidate.TokenType.HasValue && candidate.TokenType.Value == DrasaVioKey.TokenTypes.Okta)
                    {
                        DrasaVioValidationStatus result = CheckSingleOktaToken(candidate);
                        if (DrasaVioValidationStatus.Success == result)
                        {
                            userData = candidate;

                            // update the last valid OTP
                            userData.LastValidOtp = this.parsed.otp_string_short;
                            userData.CounterUpdateTimestamp = DateTime.UtcNow;
                            userDataUpdated = true;

                            if (strategy == DrasaVioValidationStrategy.ValidateAndOpenReplayWindow)
                            {
                                if (this.SourcePermitsReplays())
                                {
                                    this.OpenReplayWindows(source, sourceIP, DateTime.Now);
                                    candidate.LastReplayOpenSourceSymbolic = source;
                                    candidate.LastReplayOpenSourceIP = sourceIP;
                                }
                            }

                            return;
                        }
                        else if(DrasaVioValidationStatus.GeneralError == result)
                        {
                            log.Debug("Because Okta returned a general error, suppressing more okta operations for this validation cycle");
                            oktaUnavailable = true;
                            continue;
                        }
                        else
                        {
                            // Okta did not accept this OTP for this token; try the rest
                            continue;
                        }
                    }

                    // Secrets are hex, so fewer than 40 characters means under 20 bytes; such
                    // records are skipped.
                    if (candidate.OathSecret == null || candidate.OathSecret.Length < (2 * 20))
                    {
                        log.DebugFormat("This record is not an OATH token, wrong secret size");
                        continue;
                    }

                    // OathDrift equal to int.MaxValue marks a token that has not been used yet. It
                    // gets the wider newTokenWindow and a starting drift of 0.
                    bool newToken = candidate.OathDrift.HasValue && candidate.OathDrift.Value == int.MaxValue;
                    int window = newToken ? newTokenWindow : oathWindow;
                    int interval = candidate.OathInterval.HasValue ? candidate.OathInterval.Value : defaultTotpInterval;
                    int drift = candidate.OathDrift.HasValue && !newToken ? candidate.OathDrift.Value : 0;
                    int originalDrift = drift;
                    int otpCounter = candidate.OtpCounter.HasValue ? candidate.OtpCounter.Value : 0;

                    long newcounter = 0;

                    log.DebugFormat("Try OATH token {0} {1} {2}", candidate.PublicId, window, drift);
                    DateTime now = DateTime.UtcNow;
                    bool matched;
                    // TokenAlgorithm value 2 selects HMAC-SHA256; everything else, including no
                    // value, uses HMAC-SHA1.
                    if (DrasaVioKey.TokenAlgorithmType.OATHSHA256 == candidate.TokenAlgorithm.GetValueOrDefault())
                    {
                        Melvator.Oath.TOTP<HMACSHA256> oathCalculator = new Melvator.Oath.TOTP<System.Security.Cryptography.HMACSHA256>(0, interval, log);
                        matched = oathCalculator.ValidateTOTP(Hex.Decode(candidate.OathSecret), now, this.parsed.otp_string_short, window, ref drift, out newcounter);
                    }
                    else
                    {
                        Melvator.Oath.TOTP<HMACSHA1> oathCalculator = new Melvator.Oath.TOTP<System.Security.Cryptography.HMACSHA1>(0, interval, log);
                        matched = oathCalculator.ValidateTOTP(Hex.Decode(candidate.OathSecret), now, this.parsed.otp_string_short, window, ref drift, out newcounter);
                    }

                    if (matched)
                    {
                        log.DebugFormat("Matches, counter {0} -> {1}", otpCounter, newcounter);
                        // A matched counter no greater than the stored one is a reuse or an older
                        // code. It is rejected at once without trying the other candidates.
                        if (otpCounter >= newcounter)
                        {
                            log.DebugFormat("Repeated or backwards OATH ctr for this username, reject as replay");
                            throw new ReplayException();
                        }
                        else
                        {
                            log.DebugFormat("Found matching OATH token {0} for {1}, window {2} dev {3} ctr {4}", candidate.PublicId, parsed.otp_string, window, drift, newcounter);
                            if (!candidate.TokenType.HasValue)
                            {
                                userData = candidate;
                                // Typing the key here lets StoreUserData select
                                // STORE_FIELDS_LOCALOATH; a null type makes the store throw.
                                candidate.TokenType = DrasaVioKey.TokenTypes.Oath;
                                userDataUpdated = true;
                            }

                            // Drift is not tracked for these token types.
                            bool trackDrift = oathTrackDrift
                                && !(candidate.TokenType.HasValue
                                    && (candidate.TokenType.Value == DrasaVioKey.TokenTypes.DRASAVIO_OTP_WINDOWS_RESET_TOKEN
                                        || candidate.TokenType.Value == DrasaVioKey.TokenTypes.DRASAVIO_OTP_WINDOWS_GLOBAL_OFFLINE_TOKEN
                                        || candidate.TokenType.Value == DrasaVioKey.TokenTypes.DRASAVIO_OTP_WINDOWS_OFFLINE_TOKEN));

                            if (trackDrift)
                            {
                                // A new token takes the computed drift; otherwise the stored drift moves one step
                                // toward the computed drift.
                                if (newToken)
                                {
                                    log.DebugFormat("Init new HW token with dev {0}", drift);
                                }
                                else if (drift < originalDrift)
                                {
                                    log.DebugFormat("Token deviation is moving toward the past {0}->{1}, stepping by -1", originalDrift, drift);
                                    drift = originalDrift - 1;
                                }
                                else if (drift > originalDrift)
                                {
                                    log.DebugFormat("Token deviation is moving toward the future {0}->{1}, stepping by +1", originalDrift, drift);
                                    drift = originalDrift + 1;
                                }
                                else // unchanged
                                {
                                    trackDrift = false;
                                }
                            }

                            if (trackDrift)
                            {
                                userData = candidate;
                                userData.OathDrift = drift;
                                userDataUpdated = true;
                            }

                            if (strategy == DrasaVioValidationStrategy.ValidateAndOpenReplayWindow)
                            {
                                if (this.SourcePermitsReplays())
                                {
                                    this.OpenReplayWindows(source, sourceIP, DateTime.Now);
                                    userData = candidate;
                                    userData.LastReplayOpenSourceSymbolic = source;
                                    userData.LastReplayOpenSourceIP = sourceIP;
                                }
                            }

                            // update the counter and last valid OTP
                            userData = candidate;
                            userData.CounterUpdateTimestamp = DateTime.UtcNow;
                            candidate.OtpCounter = (int)newcounter;
                            userData.LastValidOtp = this.parsed.otp_string_short;
                            userDataUpdated = true;

                            return;
                        }
                    }
                    else
                    {
                        log.Debug("Does not match");
                    }
                }

                // End of loop. Try to do JIT.
                if (!tryAgain && !oktaUnavailable)
                {
                    // try again after provisioning
                    tryAgain = true;
                }
                else
                {
                    break;
                }

            }
            while (this.JITNewTokens());

            log.Debug("No matches, throwing ArgumentException");
            // An empty ArgumentException is reported to the client as
            // InvalidOtpSuppliedClientError.
            throw new ArgumentException();
        }

        /// <summary>
        /// Updates the user data on the server if needed.  User data is updated on validations that
        /// actually performed authentication. This especially updates the key counter and the
        /// timestamp of the last key used.
        /// </summary>
        private void StoreUserData()
        {
            if (this.userDataUpdated)
            {
                if(userData.TokenType != null)
                {
                    switch(userData.TokenType)
                    {
                        case DrasaVioKey.TokenTypes.Local:
                            log.DebugFormat("Storing user data with public ID: {0}", this.otpLookupID);
                            // Yubi records are keyed by the public ID hash; OATH and Okta records
                            // are keyed by their own PublicId.
                            this.Context.DataStore.StoreDrasaVioKey(this.otpLookupID, this.userData, STORE_FIELDS_YUBIKEY);
                            break;

                        case DrasaVioKey.TokenTypes.Oath:
                        case DrasaVioKey.TokenTypes.DRASAVIO_OTP_WINDOWS_RESET_TOKEN:
                        case DrasaVioKey.TokenTypes.DRASAVIO_OTP_WINDOWS_GLOBAL_OFFLINE_TOKEN:
                        case DrasaVioKey.TokenTypes.DRASAVIO_OTP_WINDOWS_OFFLINE_TOKEN: // refers to local OATH tokens
                            log.DebugFormat("Storing user data for key with public ID: {0}, username {1}", 
                                this.userData.PublicId, this.otpLookupID);
                            this.Context.DataStore.StoreDrasaVioKey(this.userData.PublicId, this.userData, STORE_FIELDS_LOCALOATH);
                            break;

                        case DrasaVioKey.TokenTypes.Okta:
                            log.DebugFormat("Storing user data for key with public ID: {0}, okta ID: {1}, username {2}",
                                this.userData.PublicId, this.userData.DescriptiveID, this.otpLookupID);
                            this.Context.DataStore.StoreDrasaVioKey(this.userData.PublicId, this.userData, STORE_FIELDS_OKTA);
                            break;

                        default:
                            throw new ArgumentException(string.Format("Can't store user data {0} {1} because I don't understand the TokenType {2}", 
                                otpLookupID, userData.PublicId, userData.TokenType));
                    }
                }
                else
                {
                    throw new ArgumentException(string.Format("Can't store user data {0} {1} because there was no TokenType",
                                otpLookupID, userData.PublicId));
                }
            }
            else
            {
                log.Debug("User data not updated.  Skipping unnecessary store operation.");
            }
        }

        /// <summary>
        /// Asks Okta whether the OTP matches the factor stored for the key (userid|factorid).
        /// </summary>
        private DrasaVioValidationStatus CheckSingleOktaToken(DrasaVioKey key)
        {
            try
            {
                string url = Context.Settings.GetSecureString("OktaApiUrl");
                // An empty setting is handled the same way as a missing one, through
                // KeyNotFoundException.
                if (url == "") { throw new KeyNotFoundException(); }
                string apiKey = Context.Settings.GetSecureString("OktaApiKey");
                if (apiKey == "") { throw new KeyNotFoundException(); }
                int timeout = int.Parse(Context.Settings.GetSecureString("OktaApiTimeoutSeconds", "10"));

                // DescriptiveID is "userid|factorid", as written by ProvisionNewOktaKey.
                string[] parts = key.DescriptiveID.Split('|');
                if (parts.Length < 2) { throw new ArgumentException(string.Format("Stored Okta token ID expected in userid|factorid format. instead got {0}", key.DescriptiveID)); }

                string oktaUsername = parts[0];
                string factorId = parts[1];

                Melvator.DrasaVio.OktaApi.OktaApi oktaApi = new Melvator.DrasaVio.OktaApi.OktaApi(url, apiKey, timeout);

                // - E0000082: the factor was used too recently
                // - E0000068: wrong otp
                // - E0000007: unknown factor

                Melvator.DrasaVio.OktaApi.OktaApi.FactorResult result = oktaApi.VerifyTotpFactor(oktaUsername, factorId, parsed.otp_string_short);

                log.DebugFormat("Okta validation result for {0}: {1} code {2} ec {3} es {4}", 
                    key.DescriptiveID, result.factorResult, 
                    result.statusCode.ToString(), result.errorCode, result.errorSummary);

                if (result.factorResult == "SUCCESS")
                {
                    return DrasaVioValidationStatus.Success;
                }
                else if (result.errorCode == "E0000082")
                {
                    return DrasaVioValidationStatus.Replay;
                }
                else if (result.errorCode == "E0000068")
                {
                    // Wrong OTP
                    return DrasaVioValidationStatus.NoMatchingRecord;
                }
                else if (result.errorCode == "E0000007")
                {
                    // Unknown token; remove it from the data store
                    log.Debug("Okta does not recognize this factor any more, delete it from the data store");
                    // A factor Okta no longer knows is removed from the data store, so it is not
                    // checked again.
                    Context.DataStore.RemoveDrasaVioKey(key.PublicId);
                    return DrasaVioValidationStatus.NoMatchingRecord;
                }
                else
                {
                    return DrasaVioValidationStatus.GeneralError;
                }
            }
            catch (KeyNotFoundException)
            {
                // API settings are missing...
                if (!_loggedOktaError)
                {
                    _loggedOktaError = true;
                    log.ErrorFormat("Could not check Okta tokens for user {0}, missing API settings", this.otpLookupID);
                }
            }
            catch (ApplicationException ax)
            {
                log.ErrorFormat("Network/protocol exception with Okta API: {0}", ax.ToString());
            }

            // either incomplete settings, or network problems
            return DrasaVioValidationStatus.GeneralError;
        }

        /// <summary>
        /// Queries Okta for a user's TOTP tokens and attempts just-in-time provisioning of any that are
        /// not yet known.
        /// 
        /// If new keys are discovered, the userDatas property is replaced with the new keys and true is returned
        /// to claim that checking should be rerun.  Otherwise, or if an exception occurs, returns false.
        /// </summary>
        /// <returns></returns>
        private bool JITNewTokens()
        {
            try
            {
                // Okta API has a user id different from username
                string url = Context.Settings.GetSecureString("OktaApiUrl");
                if (url == "") { throw new KeyNotFoundException(); }
                string apiKey = Context.Settings.GetSecureString("OktaApiKey");
                if (apiKey == "") { throw new KeyNotFoundException(); }
                int timeout = int.Parse(Context.Settings.GetSecureString("OktaApiTimeoutSeconds", "10"));

                Melvator.DrasaVio.OktaApi.OktaApi oktaApi = new Melvator.DrasaVio.OktaApi.OktaApi(url, apiKey, timeout);

                Melvator.DrasaVio.OktaApi.OktaApi.User user = oktaApi.GetUser(this.otpLookupID);

                log.DebugFormat("Okta lookup for username {0} returned {1}", this.otpLookupID, user.id);

                if (user.id != null && user.id != "")
                {
                    List<Melvator.DrasaVio.OktaApi.OktaApi.Factor> factors = oktaApi.ListFactors(user.id);
                    List<DrasaVioKey> results = new List<DrasaVioKey>();

                    log.DebugFormat("Okta has {0} factors for user {1} id {2}", factors == null ? 0 : factors.Count, this.otpLookupID, user.id);

                    if (factors != null)
                    {
                        foreach (Melvator.DrasaVio.OktaApi.OktaApi.Factor factor in factors)
                        {
                            if (factor.status != "ACTIVE" || factor.factorType != "token:software:totp")
                            {
                                log.DebugFormat("This token status: {0} type: {1} sc: {2} is not of interest", factor.status, factor.factorType, factor.statusCode.ToString());
                                continue;
                            }

                            // if we have seen it... skip it
                            bool bseen = false;
                            // This id must match the format that CheckSingleOktaToken splits.
                            string id = string.Format("{0}|{1}", user.id, factor.id);
                            foreach (DrasaVioKey key in this.userDatas)
                            {
                                if (key.DescriptiveID == id)
                                {
                                    bseen = true;
                                    break;
                                }
                            }

                            // if it's new... we have to provision it
                            if (!bseen)
                            {
                                log.DebugFormat("New factor id {0} discovered for user {1} id {2}", factor.id, this.otpLookupID, user.id);

                                results.Add(this.ProvisionNewOktaKey(id));
                            }
                        }
                    }

                    // if there were any new tokens, return them and indicate we should try again.  Otherwise, nothing to do so return false
                    if (results.Count > 0)
                    {
                        // Only the new keys replace the candidate list, so the retry pass checks
                        // just these.
                        this.userDatas = results;
                        return true;
                    }
                }
            }
            catch (KeyNotFoundException)
            {
                // API settings not supplied; so no JIT
            }
            catch (NotSupportedException)
            {
                // Settings that hold no secure strings (member server); so no JIT
            }
            catch (ApplicationException ax)
            {
                log.ErrorFormat("Network/protocol exception with Okta API: {0}", ax.ToString());
            }

            return false;
        }

        /// <summary>
        /// This method creates and stores an drasavio key for a newly discovered okta factor.
        /// </summary>
        /// <param name="id">id of the okta factor; a combination of the userid and factorid</param>
        /// <returns>The new key</returns>
        private DrasaVioKey ProvisionNewOktaKey(string id)
        {
            DrasaVioKey key = new DrasaVioKey();
            // New keys take the flat domain name. With ValidationOnlyMyDomain they pass the later
            // domain filter only if that name equals PrimaryDomainName, ignoring case.
            key.Domain = Context.Settings.GetDomainInfo().DomainNameFlat;
            key.Username = this.otpLookupID;
            // 16 random bytes as hex give a 32-character public id for the new record.
            key.PublicId = Hex.Encode(CryptoUtil.GetRandomBytes(16));
            key.DescriptiveID = id;
            key.TokenType = DrasaVioKey.TokenTypes.Okta;

            this.Context.DataStore.CreateDrasaVioKey(key.PublicId, key, PROVISION_FIELDS_OKTA);

            return key;
        }
    }
}
