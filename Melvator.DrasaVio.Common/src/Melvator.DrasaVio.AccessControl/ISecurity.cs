using System;

namespace Melvator.DrasaVio.AccessControl
{
    public enum AccessCheckStatus
    {
        FatalError = 0,
        GRANTED = 1,
        UserMayAccess = 1,
        DENIED = 2,
        NoSuchUser = 3,
    }

    public interface ISecurity : IDisposable
    {
        /// <summary>
        /// Whether the DACL of the SDDL string lets the user (or one of the user's groups) in.
        /// </summary>
        AccessCheckStatus CheckAccessGranted(string sddl, string username, string domain);
    }
}
