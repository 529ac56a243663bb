/*
 * Encodes bytes by feeding them into a bit buffer and taking out five bits at a time from the top.
 */
using System.Text;

namespace Melvator.Oath
{
    public static class Base32Encoding
    {
        private const string ALPHABET = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// RFC 4648 base32 of the bytes without padding, as otpauth URIs carry secrets.
        /// </summary>
        public static string ToString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder((bytes.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (byte b in bytes)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(ALPHABET[(buffer >> bits) & 0x1F]);
                }
            }
            // Leftover bits (1 to 4) are padded with zeros on the right. The byte 0xFF gives '7'
            // from its top five bits; its last 111 padded to 11100 is 28, which is '4', so the
            // result is "74".
            if (bits > 0)
            {
                sb.Append(ALPHABET[(buffer << (5 - bits)) & 0x1F]);
            }
            return sb.ToString();
        }
    }
}
