using System;
using System.Security.Principal;
using System.Text;

namespace Melvator.Util
{
    public static class ByteUtil
    {
        /// <summary>
        /// The relative id: the last sub-authority of the SID.
        /// </summary>
        public static uint RID(SecurityIdentifier sid)
        {
            string value = sid.Value;
            return uint.Parse(value.Substring(value.LastIndexOf('-') + 1));
        }

        /// <summary>
        /// Lower-case hex of the bytes, or "(null)".
        /// </summary>
        public static string ToSafeHexString(byte[] bytes)
        {
            if (bytes == null)
            {
                return "(null)";
            }
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
