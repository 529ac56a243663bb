using System;
using System.Text;

namespace Melvator.DrasaVio.Util
{
    public static class QRUtil
    {
        /// <summary>
        /// Bytes a QR code of versions 1 to 40 holds in byte mode at error correction level M.
        /// </summary>
        private static readonly int[] ByteCapacityM =
        {
            14, 26, 42, 62, 84, 106, 122, 152, 180, 213, 251, 287, 331, 362, 412, 450, 504, 560,
            624, 666, 711, 779, 857, 911, 997, 1059, 1125, 1190, 1264, 1370, 1452, 1538, 1628,
            1722, 1809, 1911, 1989, 2099, 2213, 2331,
        };

        /// <summary>
        /// The smallest QR version whose byte mode at level M holds the text's UTF-8 bytes.
        /// </summary>
        public static int VersionForString(string text)
        {
            int length = Encoding.UTF8.GetByteCount(text);
            for (int version = 1; version <= ByteCapacityM.Length; version++)
            {
                if (ByteCapacityM[version - 1] >= length)
                    return version;
            }
            throw new ArgumentException("Text too long for a QR code: " + length + " bytes");
        }
    }
}
