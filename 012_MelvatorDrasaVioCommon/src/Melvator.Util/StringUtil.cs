using System.Text;

namespace Melvator.Util
{
    public static class StringUtil
    {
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
    }
}
