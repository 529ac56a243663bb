/*
 * Reads, writes and resets values under HKEY_LOCAL_MACHINE, each call opening its key from the
 * root, optionally joined with a subkey by Join, and closing it before returning.
 */
using Microsoft.Win32;
using System.Security.AccessControl;

namespace Melvator.Util
{
    /// <summary>
    /// Values under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static class RegistryUtilities
    {
        public const string SETTINGS_PATH = @"Software\Melvator Software\DrasaVio\Settings";

        /// <summary>
        /// A value of the service's settings key, or null when absent.
        /// </summary>
        public static string GetRegistrySetting(string name)
        {
            return GetRegistrySetting(SETTINGS_PATH, null, name, null);
        }

        public static string GetRegistrySetting(string keyPath, string subKey, string name, string defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Join(keyPath, subKey), false))
            {
                // A missing key and a missing value both yield defaultValue; a non-string value
                // comes back through ToString, so a DWORD 5 reads as "5".
                object value = key == null ? null : key.GetValue(name);
                return value == null ? defaultValue : value.ToString();
            }
        }

        public static void SetRegistrySetting(string keyPath, string subKey, string name, string value)
        {
            // CreateSubKey opens the key or creates it along with any missing parents, so writing
            // never needs the key to exist first.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Join(keyPath, subKey)))
            {
                key.SetValue(name, value);
            }
        }

        public static void ClearSubKey(string keyPath, string subKey)
        {
            ClearSubKey(keyPath, subKey, null);
        }

        /// <summary>
        /// Deletes the subkey with all it holds and creates it again empty, with the given
        /// security where one is given.
        /// </summary>
        public static void ClearSubKey(string keyPath, string subKey, RegistrySecurity security)
        {
            using (RegistryKey parent = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                // False makes a missing subkey no error, so clearing one never created still ends
                // with it created empty.
                parent.DeleteSubKeyTree(subKey, false);
                using (security == null ? parent.CreateSubKey(subKey)
                    : parent.CreateSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree, security))
                {
                }
            }
        }

        private static string Join(string keyPath, string subKey)
        {
            // A null or empty subKey means keyPath itself; otherwise "A" and "B" give "A\B".
            return string.IsNullOrEmpty(subKey) ? keyPath : keyPath + @"\" + subKey;
        }
    }
}
