/*
 * Answers lookup requests that map an OTP string or a plain username to the account that owns it.
 * HandleMessage passes the request to LookupRequest, which stores the scope, the allowed token
 * types and the requested domain and user in instance fields. For a Yubikey OTP it then runs
 * SplitOtp and HashPublicId, and in every case it calls RetrieveUserData. RetrieveUserData queries
 * the data store or the cached key mapping and filters each record through IsRecordMatch against
 * those fields. It stores the hit in userData and foundScope, or throws UnknownPublicIdException
 * when nothing matches, and LookupRequest turns that outcome into a normalized response or a
 * failure status with an audit or log entry. The fields carry state from one call to the next, so
 * the calls must run in this order.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

using log4net;
using log4net.Core;

using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Settings;
using Melvator.Security;
using Melvator.Util;
using Melvator.YubiAuth;
using Melvator.DrasaVio.Audit;

namespace Melvator.DrasaVio.Service.MessageHandlers {
    /// <summary>
    /// Keeps the state of a lookup in instance fields rather than passing it between methods;
    /// Dispose releases the decoded public ID bytes and the retrieved record.
    /// </summary>
    public class StandardLookupHandler : MessageHandlerBase, IMessageHandler 
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(StandardLookupHandler));

        // Constants
        private const string AUDIT_SUBSYSTEM = "OtpLookup";

        // Instance variables
        private byte[] publicIdBytes;
        /// <summary>
        /// Domain that a record must match in IsRecordMatch, compared case-insensitively; null lets
        /// any domain match. It comes from the request, may be replaced by its NetBIOS form, and
        /// falls back to the primary domain name.
        /// </summary>
        private string requestedDomain;
        /// <summary>
        /// Stays unset when the request has no username, and null makes IsRecordMatch accept any
        /// username. Normalization can replace it, and so can the username that a nested lookup
        /// resolves from an OTP-like username.
        /// </summary>
        private string requestedUsername;
        /// <summary>
        /// Token types a record may have to be accepted; IsRecordMatch walks this list in order,
        /// and an empty list rejects every record.
        /// </summary>
        private List<DrasaVioTokenType> restrictToTokenTypes; 
        /// <summary>
        /// Hash of the decoded Yubikey public ID, used as the key for RetrieveDrasaVioKey and
        /// RetrieveCachedKeyMapping; it is only computed on the Yubikey path.
        /// </summary>
        private string publicIdHash;
        /// <summary>
        /// Parse result of the OTP. Its otp_type chooses the branch in RetrieveUserData and which
        /// token-type tests IsRecordMatch lets pass; it is reset to Unknown before each lookup, so
        /// username-only lookups run with Unknown.
        /// </summary>
        private AuthUtil.ParsedOTPData parsed;
        /// <summary>
        /// Record found by RetrieveUserData; LookupRequest copies its Username and Domain into the
        /// response before normalizing them.
        /// </summary>
        private DrasaVioKey userData;
        /// <summary>
        /// Where the match came from: Domain for data-store and Okta hits, Workstation for the
        /// cached mapping, Unknown when nothing matched. Unknown makes RetrieveUserData throw, and
        /// Workstation makes LookupRequest report the user as External.
        /// </summary>
        private DrasaVioLookupScope foundScope;

        /// <summary>
        /// Fields fetched for each record read from the data store, combined as flags.
        /// </summary>
        private static DrasaVioKey.Fields RETRIEVE_FIELDS = 
            ( DrasaVioKey.Fields.Domain
              | DrasaVioKey.Fields.Username
              | DrasaVioKey.Fields.TokenType
            ); 

        // IDisposable

        public override void Dispose()
        {
            // Base cleanup runs first, then the decoded public ID bytes and the record kept from
            // the last lookup are released.
            base.Dispose();
            DisposeUtil.SafeDispose(publicIdBytes);
            DisposeUtil.SafeDispose(userData);
        }


        // IMessageHandler 
        public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
        {
            base.HandleMessage(message, context);

            DrasaVioLookupRequest request = message.LookupRequestMessage;

            // An unknown public ID or an undecodable OTP comes back as a status in the response
            // rather than as an exception.
            DrasaVioLookupResponse response = LookupRequest(request);

            DrasaVioMessage responseMessage = new DrasaVioMessage();
            responseMessage.LookupResponseMessage = response;
            // The cache flag is copied only when the request set it; otherwise the new message
            // keeps its default.
            if (message.MayCache)
            {
                responseMessage.MayCache = true;
            }

            return responseMessage;
        }

        /// <summary>
        /// Fills the instance fields from the request, resolves the OTP or username to a record,
        /// and builds the response. The status starts as Failure and becomes Success,
        /// InvalidProtocol or FailureUnknownPublicId on the handled paths below.
        /// </summary>
        private DrasaVioLookupResponse LookupRequest(DrasaVioLookupRequest request)
        {
            log.InfoFormat("Looking up request: {0}", request);
            
            // If the request doesn't contain a lookup scope, default to the old behavior (domain scope).
            if (request.Scope == DrasaVioLookupScope.Unknown)
            {
                // An Unknown scope is treated as Domain from here on, including in the default
                // token-type list below; the request object itself is changed.
                request.Scope = DrasaVioLookupScope.Domain;
            }

            // If request contains a list of restricted token types, use that.  Otherwise, derive from lookup scope.
            if (request.RestrictToTokenTypes != null && request.RestrictToTokenTypes.Count > 0)
            {
                // A non-empty list from the request replaces the scope-derived defaults entirely;
                // nothing is added to it.
                this.restrictToTokenTypes = request.RestrictToTokenTypes;
            }
            else
            {
                // Compile a list of acceptable token types for this scope.
                this.restrictToTokenTypes = new List<DrasaVioTokenType>();

                // Example: Workstation yields Yubikey, Machine and MachineHybrid. User passes both
                // checks and gets Yubikey, Oath, Okta and Cloud plus the two machine types, six in
                // all, while Serviceable and Domain get only the first four. Any other scope
                // leaves the list empty, so IsRecordMatch rejects every record.
                if (request.Scope == DrasaVioLookupScope.Workstation) 
                {
                    restrictToTokenTypes.Add(DrasaVioTokenType.Yubikey);
                    restrictToTokenTypes.Add(DrasaVioTokenType.Machine);
                    restrictToTokenTypes.Add(DrasaVioTokenType.MachineHybrid);
                } 
                else if (request.Scope == DrasaVioLookupScope.Serviceable ||
                         request.Scope == DrasaVioLookupScope.Domain ||
                         request.Scope == DrasaVioLookupScope.User)
                {
                    restrictToTokenTypes.Add(DrasaVioTokenType.Yubikey);
                    restrictToTokenTypes.Add(DrasaVioTokenType.Oath);
                    restrictToTokenTypes.Add(DrasaVioTokenType.Okta);
                    restrictToTokenTypes.Add(DrasaVioTokenType.Cloud);
                }
                
                if (request.Scope == DrasaVioLookupScope.User)
                {
                    restrictToTokenTypes.Add(DrasaVioTokenType.Machine);
                    restrictToTokenTypes.Add(DrasaVioTokenType.MachineHybrid);
                }

            }
            
            // Determine the requested domain

            if (request.Domain != null && request.Domain != "")
            {
                // A non-empty domain from the request is kept first, then replaced by what
                // NormalizeDomain returns when the settings support it.
                this.requestedDomain = request.Domain;

                // Map the provided domain to its NetBIOS equivalent, if the server's configuration kicks back one.
                // This is to ensure we're comparing by the same values as what we will receive back from the database.
                if (requestedDomain != null)
                {
                    // Settings that cannot normalize throw NotImplementedException (the member-server
                    // settings NotSupportedException), which leaves the request's own domain in place.
                    try 
                    {
                        string netbiosDomain, netbiosFqdn;
                        Context.Settings.NormalizeDomain(requestedDomain, out netbiosDomain, out netbiosFqdn);

                        // This check only decides whether to log the mapping; the assignment below
                        // runs with whatever NormalizeDomain returned.
                        if (netbiosDomain != null && netbiosDomain != String.Empty)
                        {
                            if (!requestedDomain.Equals(netbiosDomain, StringComparison.InvariantCultureIgnoreCase))
                            {
                                log.DebugFormat("Mapping requested domain {0} to NB domain {1}", requestedDomain, netbiosDomain);
                            }
                        }

                        requestedDomain = netbiosDomain;                            
                    }
                    catch (NotImplementedException) { }
                    catch (NotSupportedException) { }
                }
            }
            else
            {
                // With no domain in the request, records are matched against the primary domain
                // name.
                requestedDomain = Context.PrimaryDomainName;
            }

            // Determine the requested user

            if (request.Username != null && request.Username != "")
            {
                // An absent or empty username leaves requestedUsername as it is, and null there
                // means any username matches.
                this.requestedUsername = request.Username;
            }

            // Create and initialize response
            DrasaVioLookupResponse response = new DrasaVioLookupResponse();
            // Starting value; each handled outcome below overwrites the status.
            response.Status = DrasaVioLookupStatus.Failure;

            // Check for unknown public ID
            parsed.otp_type = AuthUtil.OTPType.Unknown;
            // Both fields are reset before each lookup. The username path relies on otp_type
            // staying Unknown, and foundScope stays Unknown unless RetrieveUserData finds a match.
            foundScope = DrasaVioLookupScope.Unknown;

            // A non-empty OtpString takes the OTP path; otherwise the lookup uses the username
            // alone.
            if (request.OtpString != null && request.OtpString != "")
            {
                try
                {
                    // A false return means the string is not a recognizable OTP and yields
                    // InvalidProtocol. A parse of any type other than Yubikey or OATH is reported
                    // as an unknown public ID.
                    if (AuthUtil.TryParseOTPAndCredentials(this.Context, request.OtpString, null, out parsed))
                    {
                        if (parsed.otp_type == AuthUtil.OTPType.Yubikey)
                        {
                            // The public ID must be decoded and hashed before RetrieveUserData,
                            // which looks Yubikey records up by publicIdHash.
                            SplitOtp(parsed.otp_string_short);
                            HashPublicId();
                            // Throws UnknownPublicIdException when no record matches, which skips
                            // every response field below.
                            RetrieveUserData(request.Scope);

                            response.Username = userData.Username;
                            response.Domain = userData.Domain;
                            try 
                            {
                                // Any exception here only leaves FQDNDomain unset, and
                                // NormalizeUsername below assigns it again.
                                response.FQDNDomain = Context.Settings.GetFqdnDomain(response.Domain);
                            }
                            catch (Exception ex) 
                            {
                                log.DebugFormat("{0} caught from GetFqdnDomain; assuming it's harmless.", ex.GetType().ToString());
                            }                            
                            string netbios_domain, netbios_username, netbios_upn, netbios_fqdn;
                            // Replaces the stored domain and username with their NetBIOS forms and
                            // adds the UPN and FQDN.
                            Context.Settings.NormalizeUsername(response.Domain, response.Username, out netbios_domain, out netbios_username, out netbios_upn, out netbios_fqdn);
                            response.Domain = netbios_domain;
                            response.FQDNDomain = netbios_fqdn;
                            response.Username = netbios_username;
                            response.UPN = netbios_upn;
                            response.Status = DrasaVioLookupStatus.Success;

                            // The hash lookup uses the normalized names. A match from the cached
                            // mapping (Workstation) is External whatever the hash lookup returns;
                            // otherwise a stored hash marks the account Local and no hash marks it
                            // Synced.
                            DrasaVioHash hashData = Context.DataStore.RetrieveHash(response.Username, response.Domain);
                            if (foundScope == DrasaVioLookupScope.Workstation) {
                                response.UserType = DrasaVioUserType.External;
                            } else if (hashData != null)
                            {
                                response.UserType = DrasaVioUserType.Local;
                            }
                            else
                            {
                                response.UserType = DrasaVioUserType.Synced;
                            }
                        }
                        else if (parsed.otp_type == AuthUtil.OTPType.OATH)
                        {
                            // No public ID to decode here; RetrieveUserData looks OATH records up
                            // by the username parsed from the OTP.
                            RetrieveUserData(request.Scope);

                            response.Username = userData.Username;
                            response.Domain = userData.Domain;
                            try 
                            {
                                response.FQDNDomain = Context.Settings.GetFqdnDomain(response.Domain);
                            }
                            catch (Exception ex) 
                            {
                                log.DebugFormat("{0} caught from GetFqdnDomain; assuming it's harmless.", ex.GetType().ToString());
                            }                            
                            string netbiosDomain, netbiosUsername, netbiosUpn, netbiosFqdn;
                            Context.Settings.NormalizeUsername(response.Domain, response.Username, out netbiosDomain, out netbiosUsername, out netbiosUpn, out netbiosFqdn);
                            response.Domain = netbiosDomain;
                            response.FQDNDomain = netbiosFqdn;
                            response.Username = netbiosUsername;
                            response.UPN = netbiosUpn;
                            response.Status = DrasaVioLookupStatus.Success;
                            // OATH users are reported as Synced, without a hash lookup.
                            response.UserType = DrasaVioUserType.Synced;
                        }
                        else
                        {
                            // Caught below and reported as FailureUnknownPublicId.
                            throw new UnknownPublicIdException();
                        }

                        // Reached only after the Yubikey or OATH branch has filled the response
                        // completely.
                        AuditLog.Success(Context, AUDIT_SUBSYSTEM, response.Username, response.Domain, "OTP looked up successfully.");
                    }
                    else
                    {    
                        // A fresh response carries only the InvalidProtocol status, and the raw
                        // OTP string is audited in place of a username.
                        response = new DrasaVioLookupResponse();
                        response.Status = DrasaVioLookupStatus.InvalidProtocol;
                        AuditLog.Failure(Context, AUDIT_SUBSYSTEM, request.OtpString, null, "Invalid OTP string.");
                    }
                }

                catch (UnknownPublicIdException e)
                {
                    // Replacing the response drops any fields filled in before RetrieveUserData or
                    // normalization threw.
                    response = new DrasaVioLookupResponse();
                    response.Status = DrasaVioLookupStatus.FailureUnknownPublicId;

                    // The exception message holds the failure reasons that RetrieveUserData
                    // collected, and it is empty when the exception came from the unsupported-type
                    // branch.
                    string msg = string.Format("Record not found for public ID: {0}", e.Message);

                    // Machine role or scope that is expected to succeed locally means this is noteworthy
                    // (and infrequent) - Warn instead.
                    DomainConfigUtil.DomainInfo objDomainInfo = Context.Settings.GetDomainInfo();
                    if ((request.Scope == DrasaVioLookupScope.Serviceable
                        || request.Scope == DrasaVioLookupScope.Domain
                        || request.Scope == DrasaVioLookupScope.User)
                      && (objDomainInfo.MachineRole == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RolePrimaryDomainController 
                       || objDomainInfo.MachineRole == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleBackupDomainController)
                    )
                    {
                        AuditLog.Failure(Context, AUDIT_SUBSYSTEM, request.OtpString, null, msg);  
                    } 
                    else 
                    {
                        log.Info(msg);
                    }
                }
                catch (YubiDecodeException)
                {
                    // A YubiDecodeException from the Yubikey path is reported the same way as an
                    // unparseable OTP string.
                    response = new DrasaVioLookupResponse();
                    response.Status = DrasaVioLookupStatus.InvalidProtocol;
                    AuditLog.Failure(Context, AUDIT_SUBSYSTEM, request.OtpString, null, "Invalid OTP string.");
                }
            } 
            else 
            {   
                // Look up user by flat username (no OTP)
                try 
                {         
                    
                    // username may be an OTP string and not really a username at all.
                    AuthUtil.ParsedOTPData parsedUsername;
                    // A username that parses as an OTP but carries no username part is sent as
                    // OtpString in a nested lookup through Context.ProcessMessage. The username it
                    // returns replaces requestedUsername, and parsed stays Unknown, so
                    // RetrieveUserData still takes the plain-username branch.
                    if (AuthUtil.TryParseOTPAndCredentials(this.Context, requestedUsername, null, out parsedUsername))
                    {
                        if (string.IsNullOrEmpty(parsedUsername.username))
                        {
                            // Fetch the effective username and set the lookup request username to that.
                            DrasaVioMessage localRequest = new DrasaVioMessage();
                            localRequest.LookupRequestMessage = new DrasaVioLookupRequest();
                            localRequest.LookupRequestMessage.OtpString = requestedUsername;
                            DrasaVioMessage localResponse = Context.ProcessMessage(localRequest);
                            // If the nested response has no lookup payload, the original username
                            // is kept.
                            if (localResponse.LookupResponseMessage != null)
                            {
                                requestedUsername = localResponse.LookupResponseMessage.Username;
                            }
                        }
                    }

                    // Resolves the record the same way as the OTP paths, but with otp_type
                    // Unknown, so only records found by username and domain can match.
                    RetrieveUserData(request.Scope);
                      
                    response.Username = userData.Username;
                    response.Domain = userData.Domain;
                    try 
                    {
                        response.FQDNDomain = Context.Settings.GetFqdnDomain(response.Domain);
                    }
                    catch (Exception ex) 
                    {
                        log.DebugFormat("{0} caught from GetFqdnDomain; assuming it's harmless.", ex.GetType().ToString());
                    }                    
                    
                    string netbiosDomain, netbiosUsername, netbiosUpn, netbiosFqdn;
                    Context.Settings.NormalizeUsername(response.Domain, response.Username, out netbiosDomain, out netbiosUsername, out netbiosUpn, out netbiosFqdn);
                    response.Domain = netbiosDomain;
                    response.FQDNDomain = netbiosFqdn;
                    response.Username = netbiosUsername;
                    response.UPN = netbiosUpn;
                    response.Status = DrasaVioLookupStatus.Success;
                    
                }
                catch (UnknownPublicIdException e) 
                {
                    // Unlike the OTP path, the existing response object is kept and only its
                    // status changes.
                    response.Status = DrasaVioLookupStatus.FailureUnknownPublicId;

                    // log4net level values rise with severity, so this holds only when Debug or a
                    // lower level is enabled; otherwise the miss is neither audited nor logged
                    // here.
                    if (GlobalSettings.GetEffectiveLogThreshold(Context.Settings) <= Level.Debug.Value)
                    {
                        string msg = string.Format("Record not found for public ID: {0}", e.Message);

                        // Machine role or scope that is expected to succeed locally means this is noteworthy
                        // (and infrequent) - Warn instead.
                        DomainConfigUtil.DomainInfo objDomainInfo = Context.Settings.GetDomainInfo();
                        if ((request.Scope == DrasaVioLookupScope.Serviceable
                            || request.Scope == DrasaVioLookupScope.Domain
                            || request.Scope == DrasaVioLookupScope.User)
                          && (objDomainInfo.MachineRole == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RolePrimaryDomainController 
                           || objDomainInfo.MachineRole == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleBackupDomainController)
                        )
                        {
                            // This path audits the requested user and domain, where the OTP path
                            // audits the raw OTP string.
                            AuditLog.Failure(Context, AUDIT_SUBSYSTEM, requestedUsername, requestedDomain, msg);
                        } 
                        else 
                        {
                            log.Info(msg);
                        }
                    }
                }
                // No catch for YubiDecodeException; in the procedural path, we're just querying on a flat username.
            }

            log.InfoFormat("Returning response: {0}", response);

            return response;
        } 

        // See http://code.google.com/p/yubico-pam/wiki/YubiKeyOTPDetails?tm=6 for the ordering of fields.
        // See http://www.yubico.com/documents/Development_4_1/Yubikey_4_fundamentals_Developer_Guide_v1_1.pdf for data contents.
        private void SplitOtp(string otp)
        {
            // Splits the short OTP into the public ID and the encrypted part, and keeps only the
            // public ID, decoded to bytes in publicIdBytes.
            log.DebugFormat("Splitting OTP string.");

            // The public ID is the first chunk and the encrypted OTP is the second.
            
            ModHexClass charClass = ModHex.SingleClasses(ModHex.Classify(otp))[0];

            // The public ID is normalized and decoded with the first single character class that
            // classification of the whole OTP reports.
            string publicIdString, encryptedOtpString;
            YubiTokenDecoder.SplitYubiString(otp, out publicIdString, out encryptedOtpString);
            publicIdBytes = ModHex.Decode(YubiTokenDecoder.NormalizePublicId(publicIdString, charClass),
                charClass);
        }

        /// <summary>
        /// Stores the public ID hash that RetrieveUserData uses as its lookup key, so it must run
        /// after SplitOtp has set publicIdBytes.
        /// </summary>
        private void HashPublicId()
        {
            publicIdHash = CryptoUtil.GetPublicIDHash(publicIdBytes);
            log.DebugFormat("Computed public ID hash: {0}", publicIdHash);
        }

        /// <summary>
        /// Accepts a record when its domain and username agree with the requested ones and its
        /// token type is accepted for the parsed OTP type. Example: Workstation scope, a Yubikey
        /// OTP and a record with no TokenType and no OathSecret. The type defaults to Yubikey, the
        /// list holds Yubikey, and the first test returns true.
        /// </summary>
        private bool IsRecordMatch(DrasaVioKey userData)
        {
            // Test if contents of DB record are consistent with the request
            if ((requestedDomain == null) || // i.e. the request did not specify a domain, respond with any record the OTP matches (should only be one)
                    (userData.Domain.Equals(requestedDomain, StringComparison.InvariantCultureIgnoreCase)) // otherwise, requires a match.
                )  // Valid hash found, but possibly wrong username/domain
            {
                // Usernames are compared case-insensitively, and a null requestedUsername accepts
                // any username.
                if (requestedUsername == null || userData.Username.Equals(requestedUsername, StringComparison.InvariantCultureIgnoreCase))
                {
                    log.DebugFormat("Domain\\Username matches (to the extent we can check)");

                    // Need a token type discriminator that defaults in case the TokenType field is empty.
                    DrasaVioKey.TokenTypes tokenType;
                    
                    // An explicit TokenType wins. Without one, an OathSecret of at least 40
                    // characters marks the record OATH, and a shorter or missing secret marks it
                    // Yubikey.
                    if (userData.TokenType != null)
                    {
                        tokenType = (DrasaVioKey.TokenTypes) userData.TokenType;
                    }
                    else if (userData.OathSecret == null || userData.OathSecret.Length < 40)
                    {
                        // Poorly initialized records default to type Yubikey (1) for historical reasons
                        tokenType = DrasaVioKey.TokenTypes.Yubikey;
                    }
                    else
                    {
                        tokenType = DrasaVioKey.TokenTypes.OATH;
                    }

                    // The first acceptable type that fits returns true; if none fits, the loop
                    // falls through to the mismatch log and false.
                    foreach (DrasaVioTokenType acceptableTokenType in restrictToTokenTypes)
                    {
                        log.DebugFormat("Check {0} {1} {2}", acceptableTokenType, tokenType, parsed.otp_type);
                        // A Yubikey record passes this test only for a Yubikey OTP or a
                        // plain-username lookup.
                        if (acceptableTokenType == DrasaVioTokenType.Yubikey && tokenType == DrasaVioKey.TokenTypes.Yubikey)
                        {
                            if (parsed.otp_type == AuthUtil.OTPType.Yubikey || parsed.otp_type == AuthUtil.OTPType.Unknown)
                            {
                                return true;
                            }
                        }
                        
                        // The result is accepted only for OATH or plain username lookups.
                        if (tokenType == acceptableTokenType)
                        {
                            if (parsed.otp_type == AuthUtil.OTPType.OATH || parsed.otp_type == AuthUtil.OTPType.Unknown)
                            {
                                return true;
                            }
                        }                        
                    }
                }
            }

            // Reached for every mismatch: wrong domain, wrong username, or a token type that no
            // list entry accepts.
            log.DebugFormat("Mismatching record found {0}\\{1} {2}\\{3} {4}", requestedDomain, requestedUsername, userData.Domain, userData.Username, userData.TokenType);

            return false;
        }

        /// <summary>
        /// Finds the record for the current lookup, sets foundScope and stores the record in
        /// userData, or throws UnknownPublicIdException with the reasons collected along the way.
        /// Serviceable, Domain and User scopes query the data store by public ID hash, by OATH
        /// username or by plain username. Yubikey OTPs in Workstation or User scope then fall back
        /// to the cached key mapping.
        /// </summary>
        private void RetrieveUserData(DrasaVioLookupScope scope)
        {
            log.DebugFormat("Retrieving user data for public ID: {0}, parsed OTP type: {1}", publicIdHash, parsed.otp_type);
            
            // For debugging purposes, track reason for lookup failure in a string builder, then print it once lookup is finalized.
            StringBuilder sbLookupFailureMessage = new StringBuilder();
            
            // Stays null until a record passes IsRecordMatch, and a record that fails is set back
            // to null.
            DrasaVioKey userRecord = null;
            
            // Workstation scope skips the data store entirely; only the cache fallback below can
            // serve it.
            if (scope == DrasaVioLookupScope.Serviceable || scope == DrasaVioLookupScope.Domain || scope == DrasaVioLookupScope.User)
            {
                if (parsed.otp_type == AuthUtil.OTPType.Yubikey) 
                {
                    // If username is specified for a Yubikey OTP, normalize it and store it in the StandardLookupHandler instance.
                    if (!string.IsNullOrEmpty(parsed.username))
                    {
                        // A username attached to the Yubikey OTP narrows the match: it is
                        // normalized together with the domain and copied into the fields that
                        // IsRecordMatch checks.
                        string netbiosDomain, netbiosUsername, netbiosUpn, netbiosFqdn;
                        Context.Settings.NormalizeUsername(requestedDomain, parsed.username, out netbiosDomain, out netbiosUsername, out netbiosUpn, out netbiosFqdn);
                        requestedDomain = netbiosDomain;
                        requestedUsername = netbiosUsername;
                        parsed.username = netbiosUsername;
                    }
                
                    // Yubikey records are found by the public ID hash alone, and IsRecordMatch
                    // then checks domain, user and token type.
                    userRecord = Context.DataStore.RetrieveDrasaVioKey(publicIdHash, RETRIEVE_FIELDS);
                    if (userRecord != null)
                    {
                        // Test if contents of DB record are consistent with the request
                        if (IsRecordMatch(userRecord)) 
                        {
                            // Any data-store hit counts as Domain scope, even when the request
                            // asked for User scope.
                            foundScope = DrasaVioLookupScope.Domain;
                        } 
                        else 
                        {
                            userRecord = null;
                        }
                    }
                    else 
                    {
                        sbLookupFailureMessage.AppendFormat("Yubikey lookup: Unknown public ID: {0}. ", publicIdHash);
                    }
                }
                else if (parsed.otp_type == AuthUtil.OTPType.OATH)
                {
                    string netbiosDomain, netbiosUsername, netbiosUpn, netbiosFqdn;
                    // The OATH path always normalizes, because the data store is queried by
                    // username and domain.
                    Context.Settings.NormalizeUsername(requestedDomain, parsed.username, out netbiosDomain, out netbiosUsername, out netbiosUpn, out netbiosFqdn);
                    requestedDomain = netbiosDomain;
                    requestedUsername = netbiosUsername;
                    parsed.username = netbiosUsername;

                    IList<DrasaVioKey> candidates = Context.DataStore.RetrieveDrasaVioKeys(parsed.username,
                            requestedDomain, RETRIEVE_FIELDS);

                    // Several records can share a user; the first one that passes IsRecordMatch
                    // wins and the loop stops.
                    if (candidates != null && candidates.Count > 0) 
                    {
                        foreach (DrasaVioKey candidateData in candidates)
                        {
                            if (IsRecordMatch(candidateData)) 
                            {
                                userRecord = candidateData;
                                foundScope = DrasaVioLookupScope.Domain;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Stub in a result if Okta is configured.
                        try {
                            // With no stored OATH record, an Okta record is stubbed only when both
                            // Okta settings are non-empty. An empty setting, or any exception
                            // while reading them, falls into the catch and records the failure
                            // reason.
                            if (Context.Settings.GetSecureString("OktaApiUrl") == "")
                            {
                                throw new KeyNotFoundException();
                            }

                            if (Context.Settings.GetSecureString("OktaApiKey") == "")
                            {
                                throw new KeyNotFoundException();
                            }

                            // The stub does not go through IsRecordMatch; it takes the flat domain
                            // name from the domain info and the normalized username.
                            userRecord = new DrasaVioKey();
                            userRecord.TokenType = DrasaVioKey.TokenTypes.Okta;
                            userRecord.Domain = Context.Settings.GetDomainInfo().DomainNameFlat;
                            userRecord.Username = parsed.username;
                            
                            foundScope = DrasaVioLookupScope.Domain;
                        }
                        catch (Exception) {
                            sbLookupFailureMessage.AppendFormat("OATH lookup: Unknown user: {0}.  ", parsed.username);
                        }
                    }

                }
                else if (parsed.otp_type == AuthUtil.OTPType.Unknown) 
                {
                    // The request passed in was literally a username / domain (e.g. not potentially an OTP).
                    log.DebugFormat("Domain: {0} username: {1}", requestedDomain, requestedUsername);
                
                    // A null username skips the lookup, which leaves foundScope Unknown, so the
                    // method throws below.
                    if (requestedUsername != null)
                    {
                        // Very explicitly do not handle the case that domain == null and username == null in this conditional.
                        if (requestedUsername.Contains("@") || (requestedDomain != null))
                        {
                            // Normalization failures are only logged, and the lookup then uses the
                            // names as they were.
                            try {
                                string normalizedDomain;
                                string normalizedUsername;
                                string normalizedUpn;
                                string normalizedFqdn;
                                Context.Settings.NormalizeUsername(requestedDomain, requestedUsername,
                                    out normalizedDomain, out normalizedUsername, out normalizedUpn, out normalizedFqdn);
                                requestedDomain = normalizedDomain;
                                requestedUsername = normalizedUsername;
                            }
                            catch (Exception ex) {
                                log.DebugFormat("Catching exception from NormalizeUsername: {0}", ex.ToString());
                            }
                            // A name containing '@' is looked up even when no domain was
                            // requested, while a bare name also needs a domain; the first matching
                            // candidate wins.
                            IList<DrasaVioKey> candidates = Context.DataStore.RetrieveDrasaVioKeys(requestedUsername, requestedDomain, RETRIEVE_FIELDS);
                            if (candidates != null && candidates.Count > 0) 
                            {
                                foreach (DrasaVioKey candidateData in candidates)
                                {
                                    if (IsRecordMatch(candidateData))
                                    {
                                        userRecord = candidateData;
                                        foundScope = DrasaVioLookupScope.Domain;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            // Fall back to the locally cached key mapping for Yubikey OTPs.
            if ((userRecord == null && parsed.otp_type == AuthUtil.OTPType.Yubikey)
                && (scope == DrasaVioLookupScope.Workstation || scope == DrasaVioLookupScope.User) 
                )
            {
                // Runs only for a Yubikey OTP that found nothing above, in Workstation or User
                // scope. A match here sets foundScope to Workstation, which LookupRequest reports
                // as an External user.
                try
                {
                    // A NotImplementedException from the data store is caught and ignored, leaving
                    // foundScope as it was.
                    userRecord = Context.DataStore.RetrieveCachedKeyMapping(publicIdHash);
                    if (userRecord != null)
                    {
                        if (IsRecordMatch(userRecord))
                        {
                            foundScope = DrasaVioLookupScope.Workstation;
                        }
                        else
                        {
                            userRecord = null;
                        }
                    }
                    else
                    {
                        sbLookupFailureMessage.AppendFormat("Cached mapping: Unknown public ID: {0}. ", publicIdHash);
                    }
                }
                catch (NotImplementedException) { }
            }

        
            // foundScope decides failure, and the message joins every reason appended above; it
            // can be empty, for example when a record was found but rejected.
            if (foundScope == DrasaVioLookupScope.Unknown)
            {
                throw new UnknownPublicIdException(sbLookupFailureMessage.ToString());
            }

            // userData changes only on success, so a throw leaves the previous value in place.
            userData = userRecord;
            log.DebugFormat("Retrieved user data for user: {0}/{1}", userData.Domain, userData.Username);
        }



    }
}
