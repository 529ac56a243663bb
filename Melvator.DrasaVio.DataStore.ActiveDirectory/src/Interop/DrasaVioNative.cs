using System.Runtime.InteropServices;

namespace Melvator.DrasaVio.Interop
{
    /// <summary>
    /// The product's native library: SetHooks sends ADSI's LDAP calls straight into the platform's
    /// LDAP library (the CustomLdapSource setting), UnsetHooks undoes it.
    /// </summary>
    public static class DrasaVioNative
    {
        [DllImport("DrasaVioNative.dll")]
        public static extern void SetHooks();

        [DllImport("DrasaVioNative.dll")]
        public static extern void UnsetHooks();
    }
}
