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
        /// A copy of the bytes cut or zero-padded at the end to the length.
        /// </summary>
        public static byte[] CloneAndResize(byte[] bytes, int length)
        {
            byte[] copy = (byte[])bytes.Clone();
            Array.Resize(ref copy, length);
            return copy;
        }

        /// <summary>
        /// The value's 8 bytes, least significant first.
        /// </summary>
        public static byte[] GetBytes(ulong value)
        {
            byte[] bytes = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                bytes[i] = (byte)(value >> (8 * i));
            }
            return bytes;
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
