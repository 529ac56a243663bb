using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Melvator.Configuration
{
    /// <summary>
    /// Unprotects values stored with machine DPAPI: a value written as "dpapi:" followed by the
    /// Base64 of the protected UTF-8 bytes reads as its plain text. Other values pass unchanged;
    /// children are wrapped the same way.
    /// </summary>
    public class ProtectedConfiguration : IConfiguration
    {
        public const string PREFIX = "dpapi:";
        private readonly IConfiguration inner;

        public ProtectedConfiguration(IConfiguration inner)
        {
            this.inner = inner;
        }

        public string Name
        {
            get { return inner.Name; }
        }

        public string this[string name]
        {
            get
            {
                string value = inner[name];
                if (value == null || !value.StartsWith(PREFIX, StringComparison.Ordinal))
                {
                    return value;
                }
                byte[] data = Convert.FromBase64String(value.Substring(PREFIX.Length));
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine));
            }
            set { inner[name] = value; }
        }

        public IEnumerable<IConfiguration> Children
        {
            get { return inner.Children.Select(c => new ProtectedConfiguration(c)); }
        }

        public IConfiguration GetChild(string name)
        {
            IConfiguration child = inner.GetChild(name);
            return child == null ? null : new ProtectedConfiguration(child);
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }
}
