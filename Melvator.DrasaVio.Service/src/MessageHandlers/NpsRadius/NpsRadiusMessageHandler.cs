/*
 * Makes NPS RADIUS Access-Request messages require a one-time password from users who pass an
 * access check, optionally with a PIN or after an Access-Challenge. HandleMessage unwraps the NPS
 * message, and ProcessRadiusMessage stores the request and a response copy in fields. It then
 * routes through ProcessExtensionRequest, ProcessAccessRequest and ProcessPapRequest to a handler
 * chosen by PapMode and extension point. Those handlers use ParseLookupAndMatchOtp, ValidateOtp,
 * GetPinForUser and CheckAccess, which call a remote service through CsalNetClient on a member
 * server and Context.ProcessMessage on other machine roles. Each handler ends by setting
 * AccessAccept, AccessReject, AccessChallenge or Unknown, where Unknown leaves the decision to the
 * rest of the RADIUS chain.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.AccessControl;
using Melvator.DrasaVio.Settings;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.CSALnetClient;
using Melvator.Configuration;
using Melvator.Util;
using Sodium;

namespace Melvator.DrasaVio.Service.MessageHandlers.NpsRadius
{
    /// <summary>
    /// Per-request state lives in instance fields (request, response and the real* lookup results),
    /// so every helper below works only inside a ProcessRadiusMessage call that has already set
    /// request and response.
    /// </summary>
    public class NpsRadiusMessageHandler : CsalNetClientMessageHandlerBase, IConfigurable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(NpsRadiusMessageHandler));

        /// <summary>
        /// Subsystem label passed to every AuditLog.Failure call in this class.
        /// </summary>
        private const string AUDIT_SUBSYSTEM = "NpsRadius";

        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }
        /// <summary>
        /// When false, ProcessRadiusMessage returns the copied request with type Unknown and
        /// performs no authentication at all.
        /// </summary>
        private bool isEnabled = true;

        public bool IsEmptyDomainPermitted
        {
            get { return isEmptyDomainPermitted; }
            set { isEmptyDomainPermitted = value; }
        }
        /// <summary>
        /// Read in two places. The OTP-and-PIN path rejects a user name with no domain unless this
        /// is set. ParseLookupAndMatchOtp refuses to mark an OTP as matched when no domain was
        /// given unless this is set.
        /// </summary>
        private bool isEmptyDomainPermitted = false;

        public PapMode PapMode
        {
            get { return papMode; }
            set { papMode = value; }
        }
        /// <summary>
        /// Selects the PAP handler in ProcessPapRequest. Only TwoFactorChallenge does anything at
        /// the AuthRequest extension point; every other mode acts only at Request.
        /// </summary>
        private PapMode papMode = PapMode.TwoFactor;

        /// <summary>
        /// Sent as the Reply-Message attribute of the Access-Challenge issued in TwoFactorChallenge
        /// mode.
        /// </summary>
        public string ChallengeMessage { get; set; }

        public static readonly VendorSpecificAttributeType MS_CHAP_DOMAIN = new VendorSpecificAttributeType(311, 10, "MS-CHAP-Domain");
        public static readonly VendorSpecificAttributeType MS_CHAP_CHALLENGE = new VendorSpecificAttributeType(311, 11, "MS-CHAP-Challenge");
        public static readonly VendorSpecificAttributeType MS_CHAP2_RESPONSE = new VendorSpecificAttributeType(311, 25, "MS-CHAP2-Response");
        public static readonly VendorSpecificAttributeType MS_CHAP2_SUCCESS = new VendorSpecificAttributeType(311, 26, "MS-CHAP2-Success");
        public static readonly VendorSpecificAttributeType MS_MPPE_ENCRYPTION_POLICY = new VendorSpecificAttributeType(311, 7, "MS-MPPE-Encryption-Policy");
        public static readonly VendorSpecificAttributeType MS_MPPE_ENCRYPTION_TYPES = new VendorSpecificAttributeType(311, 8, "MS-MPPE-Encryption-Type");
        public static readonly VendorSpecificAttributeType MS_MPPE_SEND_KEY = new VendorSpecificAttributeType(311, 16, "MS-MPPE-Send-Key");
        public static readonly VendorSpecificAttributeType MS_MPPE_RECV_KEY = new VendorSpecificAttributeType(311, 17, "MS-MPPE-Recv-Key");

        public const int MS_MPPE_ENCRYPTION_POLICY_ENCRYPTION_ALLOWED = 1;
        public const int MS_MPPE_ENCRYPTION_POLICY_ENCRYPTION_REQUIRED = 2;
        public const int MS_MPPE_ENCRYPTION_TYPES_128BIT_STATELESS = 12;

        private IEapSessionManager eapSessionManager;
        /// <summary>
        /// Replaced at the start of each ProcessRadiusMessage call. The handlers read User-Name,
        /// User-Password and State from it, and ValidateOtp reads its Client-IP-Address attribute.
        /// </summary>
        private DrasaVioNpsRadiusMessage request;
        /// <summary>
        /// Built as a copy of request and changed in place by the outcome helpers. Whatever it
        /// holds when ProcessRadiusMessage ends is what goes back to NPS.
        /// </summary>
        private DrasaVioNpsRadiusMessage response;

        /// <summary>
        /// Filled only by a successful PerformLookup with the OTP owner's user name, domain, FQDN
        /// and user type. ParseLookupAndMatchOtp checks the given name and domain against them, and
        /// SetUsernameResponseRequestAttributes writes realDomain\realUsername into the response.
        /// </summary>
        private string realUsername;
        private string realDomain;
        private string realFQDN;
        private DrasaVioUserType userType;

        /// <summary>
        /// Runs the base handler first, then returns a new message that carries only the NPS RADIUS
        /// response built by ProcessRadiusMessage.
        /// </summary>
        public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
        {
            base.HandleMessage(message, context);
            DrasaVioNpsRadiusMessage npsRadiusRequest = message.NpsRadiusMessage;
            DrasaVioNpsRadiusMessage npsRadiusResponse = ProcessRadiusMessage(npsRadiusRequest);
            DrasaVioMessage response = new DrasaVioMessage()
            {
                NpsRadiusMessage = npsRadiusResponse
            };
            return response;
        }

        /// <summary>
        /// The response starts as a copy of the request with type Unknown, so a disabled handler
        /// returns Unknown and NPS continues with its own processing. Any exception thrown below
        /// ends in DiscardPacket with no attributes. Examples include a non-numeric length setting,
        /// a local store call that throws, or a State attribute that cannot be decrypted.
        /// </summary>
        internal virtual DrasaVioNpsRadiusMessage ProcessRadiusMessage(DrasaVioNpsRadiusMessage request)
        {
            log.DebugFormat("Processing request: {0}", request);
            this.request = request;
            response = new DrasaVioNpsRadiusMessage(request);
            response.ExtensionPoint = request.ExtensionPoint;
            response.MessageType = NpsRadiusCode.Unknown;
            if (IsEnabled)
            {
                try
                {
                    switch (request.ExtensionPoint)
                    {
                        case NpsRadiusExtensionPoint.Request:
                        case NpsRadiusExtensionPoint.AuthRequest:
                            ProcessExtensionRequest(request.ExtensionPoint);
                            // This runs after processing, so a successful lookup during this
                            // request also rewrites the User-Name in the response, except in a
                            // reject, which goes out with its reason code alone.
                            if (response.MessageType != NpsRadiusCode.AccessReject)
                            {
                                SetUsernameResponseRequestAttributes();
                            }
                            break;
                        // Extension points other than Request and AuthRequest get Unknown with all
                        // attributes cleared.
                        default:
                            log.DebugFormat("Unsupported extension point: {0}", request.ExtensionPoint);
                            UnknownResponse();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    log.Error($"An unexpected exception occurred while processing the NPS Radius message.", ex);
                    // An error partway through may have left an outcome or some attributes on
                    // response. DiscardResponse overwrites the type and clears every attribute, so
                    // nothing partial is sent.
                    DiscardResponse();
                }
            }
            else
            {
                log.Debug("NpsRadiusMessageHandler is disabled.  No processing done.");
            }

            log.DebugFormat("Returning response: {0}", response);
            return response;
        }

        /// <summary>
        /// Clears all attributes first so the reject carries only the reason code. Every reject in
        /// this class passes ExtensionPolicy as the reason.
        /// </summary>
        private void RejectionResponse(NpsRadiusRejectionResponseCode reason)
        {
            log.Debug("Setting standard AccessReject response.");
            response.MessageType = NpsRadiusCode.AccessReject;
            response.ClearAllAttributes();
            response.Response.SetValue(NpsRadiusAttributeType.RejectReasonCode, (int)reason);
        }

        /// <summary>
        /// Unknown hands the decision back to the RADIUS chain instead of accepting or rejecting.
        /// </summary>
        private void UnknownResponse(bool clearAttributes = true)
        {
            log.Debug("Setting standard Unknown response.");
            response.MessageType = NpsRadiusCode.Unknown;
            if (clearAttributes) { response.ClearAllAttributes(); }
        }

        /// <summary>
        /// Unlike the other outcome helpers, this one keeps the attributes already on the response.
        /// The User-Name rewrite added afterwards in ProcessRadiusMessage therefore travels with
        /// the accept.
        /// </summary>
        private void AcceptResponse()
        {
            log.Debug("Setting standard AccessAccept response.");
            response.MessageType = NpsRadiusCode.AccessAccept;
        }

        private void DiscardResponse()
        {
            log.Debug("Setting standard Discard response.");
            response.MessageType = NpsRadiusCode.DiscardPacket;
            response.ClearAllAttributes();
        }

        /// <summary>
        /// Only AccessRequest messages are handled. Any other RADIUS code gets Unknown with cleared
        /// attributes.
        /// </summary>
        private void ProcessExtensionRequest(NpsRadiusExtensionPoint ep)
        {
            log.Debug($"Processing {ep.ToString()} request.");

            if (request.MessageType == NpsRadiusCode.AccessRequest)
            {
                ProcessAccessRequest(ep);
            }
            else
            {
                log.DebugFormat("Unsupported request message type: {0}", request.MessageType);
                UnknownResponse();
            }
        }

        /// <summary>
        /// A User-Password attribute marks the request as PAP and sends it to ProcessPapRequest. A
        /// request with a User-Name but no password, or with no User-Name at all, gets Unknown.
        /// </summary>
        private void ProcessAccessRequest(NpsRadiusExtensionPoint ep)
        {
            log.Debug($"Processing {ep.ToString()} Access request.");

            String username = RadiusUtil.GetTextAttribute(request.RequestRadiusAttributes, NpsRadiusAttributeType.UserName);
            String passwordOrOTP = RadiusUtil.GetTextAttribute(request.RequestRadiusAttributes, NpsRadiusAttributeType.UserPassword);
            passwordOrOTP = passwordOrOTP.TrimNulsChars();

            log.DebugFormat("Received User-Name: {0}", username.NullSafe());

            if (username != null)
            {
                if (passwordOrOTP != null)
                {
                    log.DebugFormat("Looks like a PAP request.  Found password: {0}", DebugPassword(passwordOrOTP));
                    ProcessPapRequest(ep, username, passwordOrOTP);
                }
                else
                {
                    log.Debug("non-PAP request, no-op for NPS filter");
                    UnknownResponse();
                }

                return;
            }

            log.Debug("Unsupported access request mechanism.  No User-Name was present.");
            UnknownResponse();
        }

        /// <summary>
        /// Checks the user against the domain written in the name first, and only a GRANTED or
        /// DENIED answer there is final. Any other status, or a name with no domain, falls back to
        /// the same check in the primary domain. Example: DOM\bob with neither status is checked
        /// again as Primary\bob. Callers treat only GRANTED as requiring an OTP.
        /// </summary>
        private AccessCheckStatus CheckAccess(string fqUsername)
        {
            string domain, username;
            AuthUtil.ParseUsername(fqUsername, out domain, out username);
            if (null!=domain)
            {
                AccessCheckStatus accessAllowed2f = CheckAccess(domain, username);
                if ((AccessCheckStatus.GRANTED == accessAllowed2f)||(AccessCheckStatus.DENIED==accessAllowed2f))
                {
                    return accessAllowed2f;
                }
            }

            // no domain in request.  check if user exists in primary domain
            domain = Context.PrimaryDomainName;
            return CheckAccess(domain, username);
        }

        private AccessCheckStatus CheckAccess(string domain, string username)
        {
            // When NonDrasaVioUsers is not set, this SDDL is used instead. Its GRANTED result is
            // what marks a user as subject to OTP enforcement in the callers.
            string defaultAccess = "D:AI(A;;FR;;;WD)";
            // With Settings null, defaultAccess is used and no setting is read.
            string sddl = Context.Settings != null ? Context.Settings.GetString("NonDrasaVioUsers", defaultAccess) : defaultAccess;

            var accessAllowed2f = Context.Security.CheckAccessGranted(sddl, username, domain);
            log.DebugFormat("Access check for {0}\\{1} returned: {2}", domain, username, accessAllowed2f);

            return accessAllowed2f;
        }

        /// <summary>
        /// At the Request extension point, PapMode picks one of four handlers, and an unlisted mode
        /// gets Unknown. At AuthRequest, only TwoFactorChallenge acts. Challenge mode therefore
        /// needs both points: AuthRequest issues the challenge, and the client's reply, which
        /// carries State back, is checked at Request.
        /// </summary>
        private void ProcessPapRequest(NpsRadiusExtensionPoint ep, string username, string password)
        {
            switch (ep)
            {
                case NpsRadiusExtensionPoint.Request:
                    switch (papMode)
                    {
                        case PapMode.OneFactor:
                            ProcessOneFactorPapRequest(username, password);
                            break;
                        case PapMode.TwoFactor:
                            ProcessTwoFactorPapRequest(username, password);
                            break;
                        case PapMode.OtpAndPin:
                            ProcessOtpAndPinPapRequest(username, password);
                            break;
                        case PapMode.TwoFactorChallenge:
                            ProcessTwoFactorChallengePapRequestAuthentication(username, password);
                            break;
                        default:
                            UnknownResponse();
                            break;
                    }
                    break;
                case NpsRadiusExtensionPoint.AuthRequest:
                    switch (papMode)
                    {
                        case PapMode.TwoFactorChallenge:
                            ProcessTwoFactorChallengePapRequestAuthorization(username, password);
                            break;
                        default:
                            UnknownResponse();
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Second half of the challenge flow. A request without State gets Unknown. A request with
        /// State must decrypt to an issue time no more than 60 seconds old, and then the password
        /// field is checked as a bare OTP by ProcessOneFactorPapRequest.
        /// </summary>
        private void ProcessTwoFactorChallengePapRequestAuthentication(string username, string passwordOrOTP)
        {
            log.Debug("Processing two-factor Challenge PAP request authentication");

            // pull State back out so we can extract our ticks
            var state = RadiusUtil.GetDataAttribute(request.RequestRadiusAttributes, NpsRadiusAttributeType.State);

            if (state == null)
            {
                log.Debug("First pass (no State); no-op");
                UnknownResponse();
                return;
            }
            else
            {
                log.Debug("Second pass");
                // A State not produced by State.Get under the same challenge secret fails to open
                // in State.Set. The resulting exception reaches ProcessRadiusMessage, which
                // answers with DiscardPacket.
                var savedState = new State(state);
                var issued = new DateTime(savedState.Ticks);
                // Both times are local DateTime.Now values. Example: a State issued at 10:00:00
                // and answered at 10:01:01 is rejected, while an answer at 10:00:59 goes on to OTP
                // checking.
                if (issued + TimeSpan.FromSeconds(60) < DateTime.Now)
                {
                    log.ErrorFormat("Received a response more than 60 seconds after challenge: {0}", issued);
                    RejectionResponse(NpsRadiusRejectionResponseCode.ExtensionPolicy);
                    return;
                }
            }
            ProcessOneFactorPapRequest(username, passwordOrOTP);
        }

        /// <summary>
        /// First half of the challenge flow. A request with no State from a user whose CheckAccess
        /// result is GRANTED gets an Access-Challenge carrying ChallengeMessage and a fresh
        /// encrypted State. Users who are not granted, and requests that already carry State, get
        /// Unknown.
        /// </summary>
        private void ProcessTwoFactorChallengePapRequestAuthorization(string username, string passwordOrOTP)
        {
            log.Debug("Processing two-factor Challenge PAP request authorization");

            var attribute = RadiusUtil.GetDataAttribute(request.RequestRadiusAttributes, NpsRadiusAttributeType.State);
            if (attribute == null)
            {
                if (AccessCheckStatus.GRANTED == CheckAccess(username))
                {
                    log.Debug("Is an DrasaVio User; Access-challenge");
                    response.Response.SetValue(NpsRadiusAttributeType.ReplyMessage, ChallengeMessage);
                    var state = new State();
                    // State.Get encrypts the current tick count under a new nonce, so each
                    // challenge carries a different value.
                    response.Response.SetValue(NpsRadiusAttributeType.State, state.Get());
                    response.MessageType = NpsRadiusCode.AccessChallenge;
                }
                else
                {
                    log.Debug("Not an DrasaVio User; no-op");
                    UnknownResponse();
                }
                return;
            }

            log.Debug("Second pass (have State); no-op");
            UnknownResponse();
        }

        private void ProcessTwoFactorPapRequest(string username, string password)
        {
            log.Debug("Processing two-factor PAP request.");
            var lookupres = ParseLookupAndMatchOtp(username, password);
            ProcessTwoFactorPapRequestHelper(username, password, lookupres);
        }

        /// <summary>
        /// Two-factor mode only vets the OTP and leaves the password to the rest of the chain. If
        /// no OTP is found, GRANTED users are rejected and everyone else passes as Unknown. If an
        /// OTP is found but not tied to its owner and domain, the request is rejected. If it
        /// matches, the result is Unknown so NPS still verifies the password.
        /// </summary>
        private void ProcessTwoFactorPapRequestHelper(string username, string password, LookupData res)
        {
            if (res.parsed.otp_type == AuthUtil.OTPType.otp_unknown)
            {
                if (AccessCheckStatus.GRANTED==CheckAccess(username))
                {
                    // A granted user who supplied no OTP is refused here instead of reaching the
                    // password check further down the chain.
                    RejectionResponse(NpsRadiusRejectionResponseCode.ExtensionPolicy);
                    return;  // no-op
                }
                // is not DrasaVio user, continue on to RADIUS chain.
                UnknownResponse();
                return; // no-op
            }

            if (!res.matched)
            {
                RejectionResponse(NpsRadiusRejectionResponseCode.ExtensionPolicy);
                return;  // no-op
            }

            // was OTP and it is valid.  no-op to allow the correct password to be processed elsewhere in the chain
            UnknownResponse();
            // This runs after UnknownResponse on purpose: that call clears every attribute, so
            // setting State first would be undone.
            response.Request.SetValue(NpsRadiusAttributeType.State, (byte[])null);
        }

        /// <summary>
        /// One-factor mode treats the password field as the OTP alone. AccessAccept is sent only
        /// after the OTP is matched to its owner and then validated. Granted users without a
        /// parseable OTP are rejected, as is any OTP that fails. Non-granted users without an OTP
        /// pass as Unknown.
        /// </summary>
        private void ProcessOneFactorPapRequest(string username, string password)
        {
            log.Debug("Processing one-factor PAP request.");

            // With the default OathOTPLength of 0, only an empty password takes this branch.
            // Example: with a length of 6, the password 123456 becomes doesntmatter-123456 before
            // parsing. A non-numeric setting makes int.Parse throw, which ends in DiscardPacket.
            int otplen = int.Parse(Context.Settings.GetString("OathOTPLength", "0"));
            if (password.Length == otplen)
            {
                log.Debug("Password field could be a bare OATH value; prefixing to make parsing function work");
                password = "doesntmatter-" + password;
            }
            LookupData lookupres = ParseLookupAndMatchOtp(username, password);

            if (lookupres.parsed.otp_type == AuthUtil.OTPType.otp_unknown) // no OTP, was password-based
            {
                if (AccessCheckStatus.GRANTED == CheckAccess(username))
                {
                    RejectionResponse(NpsRadiusRejectionResponseCode.ExtensionPolicy);
                    return;  // case 1 reject
                }
                else
                {
                    UnknownResponse();
                    return;  // is not DrasaVio user, continue on to RADIUS chain.
                }
            }

            if (!lookupres.matched)
            {
                RejectionResponse(NpsRadiusRejectionResponseCode.ExtensionPolicy);
                return; // casel 2 reject
            }

            // Validate the OTP; looked up as expected, but make sure it has not been reused.

            bool replayAllowed = ("false" != Context.Settings.GetString("ReplayAllowedInNPS1F", "false"));
            // Matching established ownership only. This validation decides between accept and
            // reject.
            if (DrasaVioValidationStatus.Success == ValidateOtp(lookupres.parsed.otp_string, 
                replayAllowed ? DrasaVioValidationStrategy.ValidateOnly : DrasaVioValidationStrategy.ValidateAndIncrementBadPassword))
            {
                AcceptResponse();  // this is a valid OTP
                return;
            }

            RejectionResponse(NpsRadiusRejectionResponseCode.ExtensionPolicy);
        }

        // Test the OTP and PIN values against the hash and other data

        private bool TryValidateOtpAndPin(DrasaVioUserPin pin, string domain, string username, string otp, string userPin)
        {
            log.DebugFormat("Try validate: {0}\\{1} otp: {2} pin: {3} against hash {4} pin len {5}", domain, username, otp, DebugPassword(userPin), pin.Hash, pin.Length);

            // A bare OATH value gets the username prefix so that it can be parsed
            int otplen = int.Parse(Context.Settings.GetString("OathOTPLength", "0"));
            // Example: with OathOTPLength 6, user alice and OTP 123456, the value becomes
            // alice-123456. A value of any other length, such as a mod-hex OTP, is left as it is.
            if (otp.Length == otplen)
            {
                otp = string.Format("{0}-{1}", username, otp);
            }

            bool replayAllowed = ("false" != Context.Settings.GetString("ReplayAllowedInNPS1F", "false"));

            // Validate the OTP; make sure the OTP is known AND has not been reused.

            DrasaVioValidationStatus status = ValidateOtp(otp, 
                replayAllowed ? DrasaVioValidationStrategy.ValidateOnly : DrasaVioValidationStrategy.ValidateAndIncrementBadPassword);
            if (ParseLookupAndMatchOtp(domain + "\\" + username, "doesntmatter-" + otp).matched) // Ensure the user is known & owns this OTP
            {
                // OTP user matches; Check the PIN 
                if (AuthUtil.UserPinHashMatches(pin.Hash, domain, username, userPin))
                {
                    log.Debug("User PIN matches");

                    // Also make sure OTP was good (user+hash match, otp check can appear out of order)
                    if (DrasaVioValidationStatus.Success == status)
                    {
                        return true;  // valid OTP value and correct hash
                    }
                    else
                    {
                        AuditLog.Failure(Context, AUDIT_SUBSYSTEM, username, domain, string.Format("OTP Validation: {0}", status.ToString()));
                    }
                }
                else
                {
                    AuditLog.Failure(Context, AUDIT_SUBSYSTEM, username, domain, string.Format("Pin check failed"));
                }
            }

            return false;
        }

        /// <summary>
        /// Turns either reply shape into a pin, and only a Found status yields one. That pin is
        /// filled with the domain and username given here, not with names from the reply. NotFound,
        /// any other status, an error message or an empty reply are audited and give null.
        /// </summary>
        private DrasaVioUserPin GetPinFromResponse(DrasaVioGetUserPinResponse pres, DrasaVioErrorMessage eres, string domain, string username)
        {
            DrasaVioUserPin pin = null;

            if (pres != null)
            {
                switch (pres.Status)
                {
                    case DrasaVioGetUserPinStatus.Found:
                        pin = new DrasaVioUserPin();
                        pin.Domain = domain;
                        pin.Username = username;
                        pin.Length = pres.Length;
                        pin.Hash = pres.Hash;
                        break;
                    case DrasaVioGetUserPinStatus.NotFound:
                        AuditLog.Failure(Context, AUDIT_SUBSYSTEM, username, domain, string.Format("No PIN found for this user"));
                        break;
                    default:
                        AuditLog.Failure(Context, AUDIT_SUBSYSTEM, username, domain, string.Format("Unknown PIN response for this user: {0}", pres.Status));
                        break;
                }
            }
            else if (eres != null)
            {
                AuditLog.Failure(Context, AUDIT_SUBSYSTEM, username, domain, string.Format("Looking up the PIN returned an error ({0}): {1}", eres.Code, eres.Message));
            }
            else
            {
                AuditLog.Failure(Context, AUDIT_SUBSYSTEM, username, domain, string.Format("Looking up the PIN failed, nothing in response"));
            }

            return pin;
        }

        // fetch the user's PIN locally or from a domain controller

        private DrasaVioUserPin GetPinForUser(string domain, string username)
        {
            DrasaVioUserPin pin = null;

            if (Context.Settings.GetDomainInfo().MachineRole == Melvator.Util.DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleMemberServer)
            {
                DrasaVioGetUserPinRequest preq = new DrasaVioGetUserPinRequest();
                preq.Domain = domain;
                preq.Username = username;

                DrasaVioInfrastructureRequest request = new DrasaVioInfrastructureRequest();
                request.GetUserPinRequest = preq;
                request.Domain = domain;

                try
                {
                    DrasaVioInfrastructureResponse response = CsalNetClient.ProcessRequest(request);
                    pin = GetPinFromResponse(response.GetUserPinResponse, response.ErrorMessage, domain, username);
                }
                catch (LsaOperationException ex)
                {
                    AuditLog.Failure(Context, AUDIT_SUBSYSTEM, username, domain, string.Format("Remote OTP validation failed LSA operation, {0}", ex.ToString()));
                }
                catch (Exception ex)
                {
                    AuditLog.Failure(Context, AUDIT_SUBSYSTEM, username, domain, string.Format("Remote OTP validation failed, {0}", ex.ToString()));
                }
            }
            else
            {
                DrasaVioMessage message = new DrasaVioMessage();
                message.GetUserPinRequestMessage = new DrasaVioGetUserPinRequest();
                message.GetUserPinRequestMessage.Domain = domain;
                message.GetUserPinRequestMessage.Username = username;

                DrasaVioMessage response = Context.ProcessMessage(message);
                pin = GetPinFromResponse(response.GetUserPinResponseMessage, response.ErrorMessage, domain, username);
            }

            // A pin without a length or hash is dropped, so callers can read pin.Length.Value
            // without checking it.
            if (pin != null)
            {
                if (!pin.Length.HasValue || pin.Hash == null)
                {
                    AuditLog.Failure(Context, AUDIT_SUBSYSTEM, username, domain, string.Format("Empty PIN length or hash for this user"));
                    pin = null;
                }
            }

            return pin;
        }

        /// <summary>
        /// Expects the password field to hold the user's PIN and an OTP together. The stored PIN
        /// length fixes the patterns tried below, and the first pattern whose shape fits and whose
        /// values validate sends AccessAccept. If none does, granted users are rejected and
        /// everyone else passes as Unknown.
        /// </summary>
        private void ProcessOtpAndPinPapRequest(string username, string password)
        {
            log.Debug("Processing OTP-and-PIN PAP request.");

            int otplen = int.Parse(Context.Settings.GetString("OathOTPLength", "0"));
            // Example: the default PublicIDLength of 32 gives 64, and a setting of 12 gives 44.
            int modhexOtpLen = int.Parse(Context.Settings.GetString("PublicIDLength", "32"))+32; // public ID plus the 32-character OTP part.

            string domain;
            string onlyuser;
            AuthUtil.ParseUsername(username, out domain, out onlyuser);

            // A name such as alice with no domain part is rejected unless empty domains are
            // permitted. In that case the primary domain is used for the PIN lookup and the OTP
            // ownership check.
            if ((domain == null)||(domain == ""))
            {
                if (!isEmptyDomainPermitted)
                {
                    AuditLog.Failure(Context, AUDIT_SUBSYSTEM, onlyuser, "", "No domain was provided; empty domains are not permitted.");
                    RejectionResponse(NpsRadiusRejectionResponseCode.ExtensionPolicy);
                    return;
                }
                domain = Context.PrimaryDomainName;
                log.DebugFormat($"Defaulting to domain: " + domain);
            }

            // fetch the user's PIN locally or from a domain controller

            DrasaVioUserPin pin = GetPinForUser(domain, onlyuser);
            if (pin != null)
            {
                bool foundpin = false;

                // Try the numeric OTP formats: PIN and OTP in either order, optionally separated by '-'.

                if (otplen > 0)
                {
                    Match m;

                    // Example: PIN length 4 and OathOTPLength 6 give ^(.{4})(\d{6})$, so
                    // ab1x123456 splits into PIN ab1x and OTP 123456. PIN characters are
                    // unrestricted, so an all-digit input such as 1234123456 fits this pattern and
                    // the next one, and each fitting pattern is tried in turn.
                    m = Regex.Match(password, string.Format("^(.{{{0}}})(\\d{{{1}}})$", pin.Length.Value, otplen));
                    if (m.Success)
                    {
                        // foundpin records that some pattern fit the shape even when validation
                        // then failed. The format audit below is therefore written only when no
                        // pattern fit at all.
                        foundpin = true;
                        if (TryValidateOtpAndPin(pin, domain, onlyuser, m.Groups[2].Value, m.Groups[1].Value))
                        {
                            AcceptResponse();
                            return;
                        }
                    }

                    // OTP first, then PIN. With lengths 6 and 4, the input 123456ab1x gives OTP
                    // 123456 and PIN ab1x.
                    m = Regex.Match(password, string.Format("^(\\d{{{0}}})(.{{{1}}})$", otplen, pin.Length.Value));
                    if (m.Success)
                    {
                        foundpin = true;
                        if (TryValidateOtpAndPin(pin, domain, onlyuser, m.Groups[1].Value, m.Groups[2].Value))
                        {
                            AcceptResponse();
                            return;
                        }
                    }

                    // The dash forms add one character to the expected length. With lengths 6 and
                    // 4 the input must be 11 characters long, such as 123456-ab1x.
                    m = Regex.Match(password, string.Format("^(\\d{{{0}}})-(.{{{1}}})$", otplen, pin.Length.Value));
                    if (m.Success)
                    {
                        foundpin = true;
                        if (TryValidateOtpAndPin(pin, domain, onlyuser, m.Groups[1].Value, m.Groups[2].Value))
                        {
                            AcceptResponse();
                            return;
                        }
                    }

                    m = Regex.Match(password, string.Format("^(.{{{0}}})-(\\d{{{1}}})$", pin.Length.Value, otplen));
                    if (m.Success)
                    {
                        foundpin = true;
                        if (TryValidateOtpAndPin(pin, domain, onlyuser, m.Groups[2].Value, m.Groups[1].Value))
                        {
                            AcceptResponse();
                            return;
                        }
                    }
                }

                // Try the mod-hex formats: PIN and mod-hex OTP in either order, optionally separated
                // by '-', allowing a tab that a Yubikey may append after the OTP.

                if (modhexOtpLen > 0)
                {
                    Match m;

                    // Example: PIN length 4 and the default 64-character mod-hex length fit a
                    // 68-character input, or 69 with a trailing tab. The OTP group must also pass
                    // AuthUtil.IsModHex before it counts as found.
                    m = Regex.Match(password, string.Format("^(.{{{0}}})(.{{{1}}})\\t?$", pin.Length.Value, modhexOtpLen));
                    if (m.Success && AuthUtil.IsModHex(m.Groups[2].Value))
                    {
                        foundpin = true;
                        if (TryValidateOtpAndPin(pin, domain, onlyuser, m.Groups[2].Value, m.Groups[1].Value))
                        {
                            AcceptResponse();
                            return;
                        }
                    }

                    // Try pin after mod-hex value (minus potential trailing '\t')

                    m = Regex.Match(password, string.Format("^(.{{{0}}})\\t?(.{{{1}}})$", modhexOtpLen, pin.Length.Value));
                    if (m.Success && AuthUtil.IsModHex(m.Groups[1].Value))
                    {
                        foundpin = true;
                        if (TryValidateOtpAndPin(pin, domain, onlyuser, m.Groups[1].Value, m.Groups[2].Value))
                        {
                            AcceptResponse();
                            return;
                        }
                    }

                    // Try match the mod-hex format with '-' before end-pin

                    m = Regex.Match(password, string.Format("^(.{{{0}}})\\t?-(.{{{1}}})$", modhexOtpLen, pin.Length.Value));
                    if (m.Success && AuthUtil.IsModHex(m.Groups[1].Value))
                    {
                        foundpin = true;
                        if (TryValidateOtpAndPin(pin, domain, onlyuser, m.Groups[1].Value, m.Groups[2].Value))
                        {
                            AcceptResponse();
                            return;
                        }
                    }

                    // Try pin before '-' mod-hex value (plus potential trailing '\t')

                    m = Regex.Match(password, string.Format("^(.{{{0}}})-(.{{{1}}})\\t?$", pin.Length.Value, modhexOtpLen));
                    if (m.Success && AuthUtil.IsModHex(m.Groups[2].Value))
                    {
                        foundpin = true;
                        if (TryValidateOtpAndPin(pin, domain, onlyuser, m.Groups[2].Value, m.Groups[1].Value))
                        {
                            AcceptResponse();
                            return;
                        }
                    }
                }

                if (!foundpin)
                {
                    AuditLog.Failure(Context, AUDIT_SUBSYSTEM, username, domain, string.Format("Could not match the format of the password field as a PIN and OTP"));
                }
            }

            // Cases: Either no PIN was found OR PIN was found but it could not be parsed/validated.

            if (AccessCheckStatus.GRANTED == CheckAccess(username))
            {
                RejectionResponse(NpsRadiusRejectionResponseCode.ExtensionPolicy);
                return;  // case 1 & 2 & 3 reject request with standard error
            }

            // Users not GRANTED by CheckAccess pass as Unknown even when a PIN was found, which
            // leaves NPS to authenticate them.
            UnknownResponse();
        }

        private void ProcessMsChapV2Request(string username, ArraySegment<byte> mschapChallenge, ArraySegment<byte> mschapv2Response)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("MS-CHAP challenge: {0}", mschapChallenge.ToSafeHexString());
                log.DebugFormat("MS-CHAPv2 response: {0}", mschapv2Response.ToSafeHexString());
            }
            LookupData lookupres = ParseLookupAndMatchOtp(username, null);
            if (lookupres.parsed.otp_type == AuthUtil.OTPType.otp_unknown) // no OTP, was password-based
            {
                if (AccessCheckStatus.GRANTED == CheckAccess(username))
                {
                    RejectionResponse(NpsRadiusRejectionResponseCode.ExtensionPolicy);
                    return;  // case 1 reject
                }
                else
                {
                    UnknownResponse();
                    return;  // is not DrasaVio user, continue on to RADIUS chain.
                }
            }

            if (!lookupres.matched)
            {
                RejectionResponse(NpsRadiusRejectionResponseCode.ExtensionPolicy);
                return; // casel 2 reject
            }

            // was OTP and it is valid.  no-op to allow the correct password to be processed elsewhere in the chain
            UnknownResponse();
        }


        /// <summary>
        /// Result of ParseLookupAndMatchOtp. Callers read an otp_type of otp_unknown in parsed as
        /// meaning no OTP was present. found means the store knows the OTP, and matched means it
        /// also belongs to the given user and domain. domain is the domain part of the given user
        /// name.
        /// </summary>
        private struct LookupData
        {
            public AuthUtil.ParsedOTPData parsed;
            public bool found;
            public bool matched;
            public string domain;
        }

        /// <summary>
        /// matched becomes true only after these steps pass in order. The parser finds an OTP in
        /// the password field, and PerformLookup finds that OTP and records its owner. Any user
        /// name parsed alongside the OTP must equal that owner, ignoring case. The given domain
        /// must be permitted and match the owner's domain or FQDN. A failure after parsing is
        /// audited.
        /// </summary>
        private LookupData ParseLookupAndMatchOtp(string username, string password)
        {
            LookupData data = new LookupData();

            string onlyuser;
            AuthUtil.ParseUsername(username, out data.domain, out onlyuser);

            if (AuthUtil.TryParseOTPAndCredentials(Context, onlyuser, password, out data.parsed))
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Detected otp type {0}: {1}, username: {2} password: {3}",
                        data.parsed.otp_type, data.parsed.otp_string, data.parsed.username, DebugPassword(data.parsed.password));
                }

                // verify that the OTP is good and is in the specified domain

                data.found = PerformLookup(data.parsed.otp_string);
                if (data.found)
                {
                    // Check that this was the user's OTP, always
                    // Check that this was a correct domain, if it was provided

                    if ((!string.IsNullOrEmpty(data.parsed.username))&&(0 != string.Compare(data.parsed.username, realUsername, true)))
                    {
                        AuditLog.Failure(Context, AUDIT_SUBSYSTEM, data.parsed.username, data.domain, string.Format("The OTP did not belong to the username given ({0}\\{1})", realDomain, realUsername));
                        log.Debug("Given username does not match real username.  Rejecting request.");
                    }
                    else if ((data.domain == null)&&(!this.IsEmptyDomainPermitted))
                    {
                        AuditLog.Failure(Context, AUDIT_SUBSYSTEM, 
                            !string.IsNullOrEmpty(data.parsed.username)?data.parsed.username:username,
                            data.domain, "No domain was provided; empty domains are not permitted.");
                        log.Debug("No domain was given and empty domains are not permitted.  Rejecting request.");
                    }
                    else if ((data.domain != null) && (!data.domain.MatchesOneOf(realDomain, realFQDN)))
                    {
                        AuditLog.Failure(Context, AUDIT_SUBSYSTEM, 
                            !string.IsNullOrEmpty(data.parsed.username) ? data.parsed.username : username,
                            data.domain, string.Format("The OTP did not belong to the domain given ({0}({2})\\{1})", 
                                realDomain, realUsername, realFQDN.NullSafe()));
                        log.Debug("Given domain does not match real domain.  Rejecting request.");
                    }
                    else
                    {
                        data.matched = true;
                    }
                }
                else
                {
                    AuditLog.Failure(Context, AUDIT_SUBSYSTEM, 
                        !string.IsNullOrEmpty(data.parsed.username) ? data.parsed.username : username, 
                        data.domain, string.Format("The OTP {0} was not found in this domain", data.parsed.otp_string));
                }
            }
            else
            {
                log.DebugFormat("Candidate credentials did not contain an otp: {0} {1}", username, DebugPassword(password));
            }

            return data;
        }

        /// <summary>
        /// At an effective log threshold of Trace or lower, the password is returned unchanged for
        /// logging. Above that, the value from StringUtil.DebugPassword is logged instead.
        /// </summary>
        private string DebugPassword(String password)
        {
            if (GlobalSettings.GetEffectiveLogThreshold(Context.Settings) <= log4net.Core.Level.Trace.Value)
            {
                return password;
            }
            else
            {
                return StringUtil.DebugPassword(password);
            }
        }

        /// <summary>
        /// A member server sends the request through CsalNetClient for the primary domain and maps
        /// an error reply, an empty reply or any exception to Failure. Other roles use
        /// Context.ProcessMessage, whose exceptions are not caught here. Both paths pass the
        /// request's Client-IP-Address attribute as SourceIP.
        /// </summary>
        private DrasaVioValidationStatus ValidateOtp(String otp, DrasaVioValidationStrategy strategy)
        {
            if (Context.Settings.GetDomainInfo().MachineRole == Melvator.Util.DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleMemberServer)
            {
                DrasaVioValidationRequest vreq = new DrasaVioValidationRequest();
                vreq.OtpString = otp;
                vreq.Strategy = strategy;
                // This is written as this.request because a local named request is declared later
                // in the same block. C# does not allow the simple name here while that later local
                // claims it.
                vreq.SourceIP = RadiusUtil.GetDataAttribute(this.request.RequestRadiusAttributes, NpsRadiusAttributeType.ClientIPAddress);

                DrasaVioInfrastructureRequest request = new DrasaVioInfrastructureRequest();
                request.ValidationRequestMessage = vreq;
                request.Domain = Context.PrimaryDomainName;

                try
                {
                    DrasaVioInfrastructureResponse response = CsalNetClient.ProcessRequest(request);

                    DrasaVioValidationResponse vres = response.ValidationResponseMessage;
                    DrasaVioErrorMessage eres = response.ErrorMessage;

                    if (vres != null)
                    {
                        log.DebugFormat("Remote OTP validation response: {0}", vres.Status);
                        return vres.Status;
                    }
                    else if (eres != null)
                    {
                        log.DebugFormat("Remote OTP validation error: {0} {1}", eres.Code, eres.Message);
                        return DrasaVioValidationStatus.Failure;
                    }
                    else
                    {
                        log.DebugFormat("Remote OTP validation failed, nothing in response");
                        return DrasaVioValidationStatus.Failure;
                    }
                }
                catch (LsaOperationException ex)
                {
                    log.DebugFormat("Remote OTP validation failed LSA operation, {0}", ex.ToString());
                    return DrasaVioValidationStatus.Failure;
                }
                catch (Exception ex)
                {
                    log.DebugFormat("Remote OTP validation failed, {0}", ex.ToString());
                    return DrasaVioValidationStatus.Failure;
                }

            }
            else
            {
                DrasaVioMessage message = new DrasaVioMessage();
                message.ValidationRequestMessage = new DrasaVioValidationRequest();
                message.ValidationRequestMessage.OtpString = otp;
                message.ValidationRequestMessage.Strategy = strategy;
                message.ValidationRequestMessage.SourceIP = RadiusUtil.GetDataAttribute(request.RequestRadiusAttributes, NpsRadiusAttributeType.ClientIPAddress);

                message = Context.ProcessMessage(message);

                log.DebugFormat("OTP validation response: {0}", message.ValidationResponseMessage.Status);
                return message.ValidationResponseMessage.Status;
            }
        }

        /// <summary>
        /// The response User-Name is rewritten only when both fields are non-null. Otherwise it is
        /// left untouched.
        /// </summary>
        private void SetUsernameResponseRequestAttributes()
        {
            if ((realUsername != null) && (realDomain != null))
            {
                string fullyQualifiedUsername = $"{realDomain}\\{realUsername}";
                response.Response.SetValue(NpsRadiusAttributeType.UserName, fullyQualifiedUsername);
            }
        }

        /// <summary>
        /// Looks the OTP up with PublicId scope. On success it copies the owner's user name,
        /// domain, FQDN and user type into fields. On a member server, errors, empty replies and
        /// exceptions are logged and return false with those fields unchanged. On other roles, the
        /// reply's LookupResponseMessage is read directly.
        /// </summary>
        private bool PerformLookup(String otp)
        {
            bool found = false;

            if (Context.Settings.GetDomainInfo().MachineRole == Melvator.Util.DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleMemberServer)
            {
                DrasaVioLookupRequest lreq = new DrasaVioLookupRequest();
                lreq.Domain = Context.PrimaryDomainName;
                lreq.OtpString = otp;
                lreq.Scope = DrasaVioLookupScope.PublicId;

                DrasaVioInfrastructureRequest request = new DrasaVioInfrastructureRequest();
                request.LookupRequestMessage = lreq;
                request.Domain = Context.PrimaryDomainName;

                try
                {
                    DrasaVioInfrastructureResponse response = CsalNetClient.ProcessRequest(request);

                    DrasaVioLookupResponse lres = response.LookupResponseMessage;
                    DrasaVioErrorMessage eres = response.ErrorMessage;

                    if (lres != null)
                    {
                        if (lres.Status == DrasaVioLookupStatus.Success)
                        {
                            found = true;
                            realUsername = lres.Username;
                            realDomain = lres.Domain;
                            realFQDN = lres.FQDNDomain;
                            userType = lres.UserType;
                        }
                        else
                        {
                            log.DebugFormat("Remote OTP lookup response {0}", lres.Status);
                        }
                    }
                    else if (eres != null)
                    {
                        log.DebugFormat("Remote OTP lookup error {0} {1}", eres.Code, eres.Message);
                    }
                    else
                    {
                        log.DebugFormat("Remote OTP lookup failed, nothing in response");
                    }
                }
                catch (LsaOperationException ex)
                {
                    log.DebugFormat("Remote OTP lookup failed LSA operation, {0}", ex.ToString());
                }
                catch (Exception ex)
                {
                    log.DebugFormat("Remote OTP lookup failed, {0}", ex.ToString());
                }
            }
            else
            {
                DrasaVioMessage message = new DrasaVioMessage();
                message.LookupRequestMessage = new DrasaVioLookupRequest();
                message.LookupRequestMessage.OtpString = otp;
                message.LookupRequestMessage.Scope = DrasaVioLookupScope.PublicId;

                message = Context.ProcessMessage(message);

                log.DebugFormat("OTP lookup response: {0}", message.LookupResponseMessage.Status);
                if (message.LookupResponseMessage.Status == DrasaVioLookupStatus.Success)
                {
                    found = true;
                    realUsername = message.LookupResponseMessage.Username;
                    realDomain = message.LookupResponseMessage.Domain;
                    realFQDN = message.LookupResponseMessage.FQDNDomain;
                    userType = message.LookupResponseMessage.UserType;
                }
            }

            return found;
        }

        /// <summary>
        /// Nonce followed by a SecretBox encryption of the issue time, so the State value can't be forged and our soft state is kept for UDP RADIUS clients.
        /// </summary>
        public class State
        {
            /// <summary>
            /// Stamps creation time in local DateTime ticks, which the Authentication handler
            /// compares with DateTime.Now for its 60-second window.
            /// </summary>
            public State()
            {
                Ticks = DateTime.Now.Ticks;
            }

            public State(byte[] encryptedb)
            {
                Set(encryptedb);
            }

            /// <summary>
            /// Builds the State attribute layout: the 24-byte SecretBox nonce followed by the
            /// SecretBox output.
            /// </summary>
            private byte[] NonceAndEnc(byte[] nonce, byte[] enc)
            {
                byte[] combined = new byte[nonce.Length + enc.Length];
                Array.Copy(nonce, combined, nonce.Length);
                Array.Copy(enc, 0, combined, nonce.Length, enc.Length);
                return combined;
            }

            /// <summary>
            /// Splits that layout back into nonce and ciphertext. A blob shorter than 24 bytes
            /// makes Array.Copy throw, which ProcessRadiusMessage turns into DiscardPacket.
            /// </summary>
            private Tuple<byte[], byte[]> NonceAndEnc(byte[] blob)
            {
                byte[] nonce = new byte[24];
                Array.Copy(blob, nonce, 24);
                byte[] enc = new byte[blob.Length - 24];
                Array.Copy(blob, 24, enc, 0, enc.Length);
                return new Tuple<byte[], byte[]>(nonce, enc);
            }

            /// <summary>
            /// Encrypts the decimal text of Ticks under
            /// NpsRadiusMessageHandlerFactory.ChallengeSecret, using a nonce generated for each
            /// call.
            /// </summary>
            public byte[] Get()
            {
                string str = Ticks.ToString();
                byte[] clearb = System.Text.Encoding.UTF8.GetBytes(str);
                byte[] nonce = SecretBox.GenerateNonce();
                return NonceAndEnc(nonce, SecretBox.Create(clearb, nonce, NpsRadiusMessageHandlerFactory.ChallengeSecret));
            }

            /// <summary>
            /// Reverses Get by opening the box with the same secret and parsing the text back into
            /// Ticks. SecretBox authenticates what it opens, so a value that was altered or
            /// encrypted under another secret does not yield a time.
            /// </summary>
            public void Set(byte[] encryptedb)
            {
                Tuple<byte[], byte[]> inb = NonceAndEnc(encryptedb);
                byte[] clearb = SecretBox.Open(inb.Item2, inb.Item1, NpsRadiusMessageHandlerFactory.ChallengeSecret);
                string valstr = System.Text.Encoding.UTF8.GetString(clearb);
                Ticks = long.Parse(valstr);
            }

            public long Ticks { get; set; }
        }
    }
}
