using System;
using System.Security.Cryptography;
using Melvator.Security;

namespace Melvator.YubiAuth
{
    /// <summary>
    /// Decrypts the 16-byte token at the end of a YubiKey OTP with the key's AES key.
    /// </summary>
    public class YubiTokenDecoder
    {
        /// <summary>Characters of the encrypted part that ends every YubiKey OTP (16 bytes).</summary>
        private const int OTP_PART_LENGTH = 32;
        /// <summary>Characters of a public ID as tokens are stored under it (16 bytes).</summary>
        private const int PUBLIC_ID_LENGTH = 32;
        private const int TOKEN_LENGTH = 16;
        /// <summary>The CRC-16 (ISO 13239) of a token including its own CRC.</summary>
        private const int CRC_RESIDUE = 0xF0B8;

        private readonly AesKey key;

        public YubiTokenDecoder(AesKey key)
        {
            this.key = key;
        }

        /// <summary>
        /// Decrypts (AES-128) and CRC-checks the token of the key stored under publicIdHash.
        /// Throws YubiDecodeException when the block has the wrong size or fails the CRC (an
        /// OTP made with another key).
        /// </summary>
        public YubiToken Decode(string publicIdHash, ModHexClass modHexClass, byte[] encryptedToken)
        {
            if (encryptedToken == null || encryptedToken.Length != TOKEN_LENGTH)
                throw new YubiDecodeException("The OTP's token is not 16 bytes.");
            byte[] token;
            using (ICryptoTransform decryptor = CryptoUtil.CreateAesBlockTransform(key, false))
            {
                token = decryptor.TransformFinalBlock(encryptedToken, 0, TOKEN_LENGTH);
            }
            if (Crc16(token) != CRC_RESIDUE)
            {
                Array.Clear(token, 0, token.Length);
                throw new YubiDecodeException("CRC check failed for the OTP of " + publicIdHash);
            }
            return new YubiToken(new YubiOtpData(token));
        }

        /// <summary>
        /// Splits an OTP into the public ID in front and the 32-character encrypted part at the
        /// end. Throws YubiDecodeException for an OTP with no public ID.
        /// </summary>
        public static void SplitYubiString(string otp, out string publicId, out string otpPart)
        {
            if (otp == null || otp.Length <= OTP_PART_LENGTH)
                throw new YubiDecodeException("OTP too short to hold a public ID.");
            publicId = otp.Substring(0, otp.Length - OTP_PART_LENGTH);
            otpPart = otp.Substring(otp.Length - OTP_PART_LENGTH);
        }

        /// <summary>
        /// Splits a decoded OTP into the public ID in front, at the stored length of 16 bytes
        /// (zero-padded as NormalizePublicId does; it also wraps the key's AES key), and the
        /// 16-byte token at the end. Throws YubiDecodeException for an OTP with no public ID.
        /// </summary>
        public static void SplitYubiString(byte[] otp, out byte[] publicId, out byte[] token)
        {
            if (otp == null || otp.Length <= TOKEN_LENGTH)
                throw new YubiDecodeException("OTP too short to hold a public ID.");
            int length = otp.Length - TOKEN_LENGTH;
            publicId = new byte[PUBLIC_ID_LENGTH / 2];
            token = new byte[TOKEN_LENGTH];
            Buffer.BlockCopy(otp, 0, publicId, 0, Math.Min(length, publicId.Length));
            Buffer.BlockCopy(otp, length, token, 0, TOKEN_LENGTH);
        }

        /// <summary>
        /// The public ID at the stored length of 16 bytes, in the same alphabet: a shorter one is
        /// padded at the end with the class's zero digit (the zero bytes a key programmed with a
        /// shorter ID is stored under), a longer one is cut.
        /// </summary>
        public static string NormalizePublicId(string publicId, ModHexClass modHexClass)
        {
            string digits = ModHex.Digits(modHexClass);
            if (publicId.Length >= PUBLIC_ID_LENGTH)
                return publicId.Substring(0, PUBLIC_ID_LENGTH);
            return publicId.PadRight(PUBLIC_ID_LENGTH, digits[0]);
        }

        private static int Crc16(byte[] data)
        {
            int crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    int lsb = crc & 1;
                    crc >>= 1;
                    if (lsb != 0)
                        crc ^= 0x8408;
                }
            }
            return crc;
        }
    }
}
