using System;
using System.Text;

namespace Melvator.YubiAuth
{
    public static class Hex
    {
        /// <summary>
        /// Lower-case hex of the bytes (as Mono's registry keeps key names); null for null.
        /// </summary>
        public static string Encode(byte[] bytes)
        {
            if (bytes == null)
                return null;
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// The bytes of hex text in either case; null for null. Throws FormatException for an odd
        /// length or a character that is not a hex digit.
        /// </summary>
        public static byte[] Decode(string hex)
        {
            if (hex == null)
                return null;
            if (hex.Length % 2 != 0)
                throw new FormatException("Hex text has an odd length: " + hex.Length);
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)((Nibble(hex[2 * i]) << 4) | Nibble(hex[2 * i + 1]));
            return bytes;
        }

        private static int Nibble(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';
            if (c >= 'a' && c <= 'f')
                return c - 'a' + 10;
            if (c >= 'A' && c <= 'F')
                return c - 'A' + 10;
            throw new FormatException("Not a hex digit: " + c);
        }
    }
}
