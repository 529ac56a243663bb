namespace Melvator.DrasaVio.Common
{
    /// <summary>
    /// A user's standing in the DrasaVio groups: not yet checked, no group, a DrasaVio group, the
    /// bootstrap group itself, and (No2/Yes2) a static power group as well.
    /// </summary>
    public enum DrasaVioIsDrasaVioUserStatus
    {
        Unchecked = 0,
        No,
        Yes,
        BootstrapMember,
        No2,
        Yes2,
    }

    public static class DrasaVioIsDrasaVioUserStatusExtensions
    {
        /// <summary>
        /// Whether the user is in a DrasaVio group.
        /// </summary>
        public static bool AnyYes(this DrasaVioIsDrasaVioUserStatus status)
        {
            return status == DrasaVioIsDrasaVioUserStatus.Yes || status == DrasaVioIsDrasaVioUserStatus.BootstrapMember
                || status == DrasaVioIsDrasaVioUserStatus.Yes2;
        }
    }
}
