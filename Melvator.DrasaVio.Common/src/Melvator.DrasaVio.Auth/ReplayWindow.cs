using System;
using System.Net;
using Melvator.DrasaVio.AccessControl;
using Melvator.DrasaVio.Settings;

namespace Melvator.DrasaVio.Auth
{
    /// <summary>
    /// A configured replay window (settings Replay*_N) that matched a validation's source: who may
    /// replay (permission: SDDL over the symbolic source, or IP ranges) and who opened it
    /// (initiator), for how long, whether it survives a new validation (overlapped) and whether it
    /// admits any OTP of the same session. A spec without rule names admits only its own source.
    /// </summary>
    public class ReplaySpec
    {
        public string name;
        public TimeSpan duration;
        public TimeSpan? initiatorDuration;
        public string permissionName;
        public bool permissionMatched;
        public string initiatorName;
        public bool initiatorMatched;
        public string rangePermissionName;
        public string rangeInitiatorName;
        public bool overlapped;
        public bool sameSession;
    }

    /// <summary>
    /// A replay window opened by one accepted OTP of one key, for the source that sent it.
    /// </summary>
    public class ReplayWindow
    {
        private readonly ReplaySpec spec;
        private readonly string otpUniqueId;
        private readonly string otpUniqueSessionId;
        private readonly IPAddress sourceIP;
        private readonly DateTime asOf;

        public ReplayWindow(ReplaySpec spec, string lookupId, string otpUniqueId, IPAddress sourceIP, DateTime asOf, string otpUniqueSessionId)
        {
            this.spec = spec;
            this.otpUniqueId = otpUniqueId;
            this.sourceIP = sourceIP;
            this.asOf = asOf;
            this.otpUniqueSessionId = otpUniqueSessionId;
        }

        public bool IsOverlapped
        {
            get { return spec.overlapped; }
        }

        /// <summary>
        /// Past the longer of the window's durations, so that no request can use it any more.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                TimeSpan longest = spec.initiatorDuration.HasValue && spec.initiatorDuration.Value > spec.duration
                    ? spec.initiatorDuration.Value : spec.duration;
                return DateTime.Now >= asOf + longest;
            }
        }

        /// <summary>
        /// Whether the window admits this OTP (the same one, or one of the same session when the
        /// spec says so) from this requester: within the initiator's duration for the source the
        /// initiator rule names (SDDL or IP ranges), within the duration for a source the
        /// permission rule names. A spec without rule names admits only the source that opened it.
        /// </summary>
        public bool Check(string otpUniqueId, IAuthContext context, string source, IPAddress sourceIP, string otpUniqueSessionId, ISettings settings)
        {
            bool otpMatches = otpUniqueId == this.otpUniqueId
                || (spec.sameSession && otpUniqueSessionId == this.otpUniqueSessionId);
            if (!otpMatches)
            {
                return false;
            }
            DateTime now = DateTime.Now;
            if (spec.permissionName == null && spec.initiatorName == null)
            {
                return now < asOf + spec.duration && Equals(sourceIP, this.sourceIP);
            }
            if (spec.initiatorDuration.HasValue && now < asOf + spec.initiatorDuration.Value
                && Matches(spec.initiatorName, spec.rangeInitiatorName, context, source, sourceIP, settings))
            {
                return true;
            }
            return now < asOf + spec.duration
                && Matches(spec.permissionName, spec.rangePermissionName, context, source, sourceIP, settings);
        }

        private static bool Matches(string sddlName, string rangeName, IAuthContext context, string source, IPAddress sourceIP, ISettings settings)
        {
            if (!string.IsNullOrEmpty(source) && sddlName != null
                && context.Security.CheckAccessGranted(settings.GetString(sddlName, null), source, context.PrimaryDomainName) == AccessCheckStatus.UserMayAccess)
            {
                return true;
            }
            return sourceIP != null && rangeName != null && settings.MatchesIPAddressRangeList(rangeName, sourceIP);
        }
    }
}
