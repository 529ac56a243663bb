using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Melvator.Util
{
    public static class StringUtil
    {
        /// <summary>
        /// A string held pinned from its creation and overwritten with zeros on Dispose, so the
        /// secret it holds leaves no copy behind in memory.
        /// </summary>
        public sealed class ZeroingString : IDisposable
        {
            public readonly string value;
            private GCHandle handle;

            public ZeroingString(string value)
            {
                this.value = value;
                handle = GCHandle.Alloc(value, GCHandleType.Pinned);
            }

            public void Dispose()
            {
                if (handle.IsAllocated)
                {
                    if (value != null)
                        Marshal.Copy(new char[value.Length], 0, handle.AddrOfPinnedObject(), value.Length);
                    handle.Free();
                }
            }
        }

        /// <summary>
        /// The secure string's text as a ZeroingString, which disposeList (when given) zeroes.
        /// </summary>
        public static ZeroingString ToZeroingString(SecureString secure, DisposeList disposeList)
        {
            IntPtr unmanaged = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return ToZeroingString(Marshal.PtrToStringUni(unmanaged), disposeList);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
            }
        }

        /// <summary>
        /// Takes over the string (it is zeroed with the result); disposeList (when given) zeroes it.
        /// </summary>
        public static ZeroingString ToZeroingString(string text, DisposeList disposeList)
        {
            var result = new ZeroingString(text);
            if (disposeList != null)
                disposeList.Add(result);
            return result;
        }

        /// <summary>
        /// A password as a log may show it: one '*' per character, or "(null)".
        /// </summary>
        public static string DebugPassword(string password)
        {
            return password == null ? "(null)" : new string('*', password.Length);
        }

        /// <summary>
        /// Escapes a value for an LDAP search filter (RFC 4515): * ( ) \ and NUL.
        /// </summary>
        public static string LDAPEscapeSearchAttribute(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\\': sb.Append(@"\5c"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The SID of its string form (S-1-5-…), or null when the text is not one.
        /// </summary>
        public static SecurityIdentifier StringSidToSid(string sid)
        {
            try
            {
                return new SecurityIdentifier(sid);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// A distinguished name fit for an ADsPath: ADSI reads '/' as the path separator, so a
        /// '/' inside the name is escaped.
        /// </summary>
        public static string FixDNForADSI(string dn)
        {
            return dn.Replace("/", "\\/");
        }

        /// <summary>
        /// A DNS name or IP address, with or without ":port" (as an LDAP path names a server).
        /// </summary>
        public static bool IsWellFormattedHostname(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            int colon = name.IndexOf(':');
            ushort port;
            if (colon > 0 && ushort.TryParse(name.Substring(colon + 1), out port))
                name = name.Substring(0, colon);
            return Uri.CheckHostName(name) != UriHostNameType.Unknown;
        }

        /// <summary>
        /// The value fit for a log line: control characters (line breaks and the like) become \uXXXX.
        /// </summary>
        public static string OutputEscape(string value)
        {
            if (value == null)
                return null;
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsControl(c))
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
