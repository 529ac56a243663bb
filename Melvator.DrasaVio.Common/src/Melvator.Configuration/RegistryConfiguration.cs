/*
 * Exposes a registry key as a configuration: values are read through ToString, and children are
 * its subkeys, opened read-only. Each wrapper owns the key it was given, so every child returned
 * by Children or GetChild must be disposed to close its handle.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Melvator.Configuration
{
    /// <summary>
    /// Values of a registry key, and its subkeys as children. Disposing closes the key.
    /// </summary>
    public class RegistryConfiguration : IConfiguration
    {
        private readonly RegistryKey key;

        public RegistryConfiguration(RegistryKey key)
        {
            this.key = key;
        }

        public string Name
        {
            get
            {
                string name = key.Name;
                // Keeps the part after the last backslash, so HKEY_LOCAL_MACHINE\SOFTWARE\App
                // gives App. A name with no backslash is kept whole, because LastIndexOf returns
                // -1 and the substring starts at 0.
                return name.Substring(name.LastIndexOf('\\') + 1);
            }
        }

        public string this[string name]
        {
            get
            {
                object value = key.GetValue(name);
                return value == null ? null : value.ToString();
            }
            set { key.SetValue(name, value); }
        }

        public IEnumerable<IConfiguration> Children
        {
            get
            {
                foreach (string name in key.GetSubKeyNames())
                {
                    // A subkey deleted between listing and opening comes back null and is skipped.
                    RegistryKey child = key.OpenSubKey(name, false);
                    if (child != null)
                    {
                        yield return new RegistryConfiguration(child);
                    }
                }
            }
        }

        public IConfiguration GetChild(string name)
        {
            RegistryKey child = key.OpenSubKey(name, false);
            return child == null ? null : new RegistryConfiguration(child);
        }

        public void Dispose()
        {
            key.Close();
        }
    }
}
