namespace Melvator.YubiAuth
{
    public class YubiTokenDecoder
    {
        /// <summary>Characters of the encrypted part that ends every YubiKey OTP (16 bytes).</summary>
        private const int OTP_PART_LENGTH = 32;
        /// <summary>Characters of a public ID as tokens are stored under it (16 bytes).</summary>
        private const int PUBLIC_ID_LENGTH = 32;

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
        /// The public ID at the stored length of 16 bytes, in the same alphabet: a shorter one is
        /// padded at the end with the class's zero digit (the zero bytes a key programmed with a
        /// shorter ID is stored under), a longer one is cut.
        /// </summary>
        public static string NormalizePublicId(string publicId, ModHexClass modHexClass)
        {
            if (modHexClass != ModHexClass.ModHex)
                throw new YubiDecodeException("Unknown modhex class: " + modHexClass);
            if (publicId.Length >= PUBLIC_ID_LENGTH)
                return publicId.Substring(0, PUBLIC_ID_LENGTH);
            return publicId.PadRight(PUBLIC_ID_LENGTH, 'c'); // modhex zero
        }
    }
}
