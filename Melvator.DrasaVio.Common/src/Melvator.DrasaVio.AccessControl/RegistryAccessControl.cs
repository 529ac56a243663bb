using System.Security.AccessControl;
using System.Security.Principal;

namespace Melvator.DrasaVio.AccessControl
{
    public static class RegistryAccessControl
    {
        /// <summary>
        /// Full control for LocalSystem and the Administrators group only, passed on to subkeys,
        /// with nothing inherited from the parent key.
        /// </summary>
        public static RegistrySecurity GetSecureRegistrySecurity()
        {
            RegistrySecurity security = new RegistrySecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (WellKnownSidType sidType in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                security.AddAccessRule(new RegistryAccessRule(
                    new SecurityIdentifier(sidType, null),
                    RegistryRights.FullControl,
                    InheritanceFlags.ContainerInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }
            return security;
        }
    }
}
