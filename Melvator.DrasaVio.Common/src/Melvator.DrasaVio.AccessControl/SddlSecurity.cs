/*
 * Decides access from an SDDL string's DACL by collecting the SIDs of the user and the user's
 * groups, then scanning the entries. A matching deny ends with DENIED; otherwise a matching allow
 * gives GRANTED. An unknown account gives NoSuchUser, and any other failure, such as the group
 * lookup or bad SDDL, is logged and returns FatalError.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using log4net;

namespace Melvator.DrasaVio.AccessControl
{
    /// <summary>
    /// Checks a user against the DACL of an SDDL string: a deny entry for the user or any of the
    /// user's groups wins, then an allow entry grants; no entry, or no SDDL, denies.
    /// </summary>
    public class SddlSecurity : ISecurity
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SddlSecurity));

        public AccessCheckStatus CheckAccessGranted(string sddl, string username, string domain)
        {
            if (string.IsNullOrEmpty(sddl))
            {
                return AccessCheckStatus.DENIED;
            }
            var sids = new HashSet<SecurityIdentifier>();
            try
            {
                // The user's own SID is looked up first. A name that does not map stops the check
                // as NoSuchUser before any group lookup.
                sids.Add((SecurityIdentifier)new NTAccount(domain, username).Translate(typeof(SecurityIdentifier)));
            }
            catch (IdentityNotMappedException)
            {
                return AccessCheckStatus.NoSuchUser;
            }
            try
            {
                // The identity is opened under the name username@domain, and each group it lists
                // adds its SID to the set.
                using (var identity = new WindowsIdentity(username + "@" + domain))
                {
                    foreach (IdentityReference group in identity.Groups)
                    {
                        sids.Add((SecurityIdentifier)group.Translate(typeof(SecurityIdentifier)));
                    }
                }
                bool allowed = false;
                // Entry order does not matter, since a matching deny returns at once even after a
                // matching allow. Entries that are not plain allow or deny, or that name no SID in
                // the set, are skipped.
                foreach (GenericAce ace in new RawSecurityDescriptor(sddl).DiscretionaryAcl)
                {
                    var known = ace as KnownAce;
                    if (known == null || !sids.Contains(known.SecurityIdentifier)) continue;
                    if (ace.AceType == AceType.AccessDenied) return AccessCheckStatus.DENIED;
                    if (ace.AceType == AceType.AccessAllowed) allowed = true;
                }
                return allowed ? AccessCheckStatus.GRANTED : AccessCheckStatus.DENIED;
            }
            catch (Exception e)
            {
                log.Error(string.Format("Access check failed for {0}\\{1}", domain, username), e);
                return AccessCheckStatus.FatalError;
            }
        }

        public void Dispose()
        {
        }
    }
}
