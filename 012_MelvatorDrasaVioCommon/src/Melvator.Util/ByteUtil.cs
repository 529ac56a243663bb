using System;
using System.Security.Principal;
using Melvator.YubiAuth;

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
            return bytes == null ? "(null)" : Hex.Encode(bytes);
        }
    }
}
