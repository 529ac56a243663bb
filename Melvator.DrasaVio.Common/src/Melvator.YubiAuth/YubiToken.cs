using System;

namespace Melvator.YubiAuth
{
    /// <summary>
    /// A decrypted YubiKey token. Dispose zeroes it.
    /// </summary>
    public class YubiToken : IDisposable
    {
        public YubiToken(YubiOtpData otpData)
        {
            OtpData = otpData;
        }

        public YubiOtpData OtpData { get; private set; }

        public void Dispose()
        {
            OtpData.Dispose();
        }
    }

    /// <summary>
    /// The 16 clear bytes of a token: private ID (6), session counter (2, little-endian),
    /// timestamp (3, little-endian), use counter (1), random (2), CRC (2).
    /// </summary>
    public class YubiOtpData : IDisposable
    {
        private readonly byte[] token;

        internal YubiOtpData(byte[] token)
        {
            this.token = token;
        }

        /// <summary>
        /// The token's fields in a working copy that the caller disposes.
        /// </summary>
        public void GetWorkingData(out UnprotectedYubiToken workingData)
        {
            workingData = new UnprotectedYubiToken();
            for (int i = 0; i < 6; i++)
                workingData.uniqueId |= (ulong)token[i] << (8 * (i + 2));
            // The two counter bytes read big-endian (byte-swapped against the key's field), the
            // form the stored counters and the validation's comparison take.
            workingData.sessionCounter = token[6] << 8 | token[7];
            workingData.timestamp = token[8] | token[9] << 8 | token[10] << 16;
            workingData.useCounter = token[11];
        }

        public void Dispose()
        {
            Array.Clear(token, 0, token.Length);
        }
    }

    /// <summary>
    /// A token's fields in clear. uniqueId holds the 6-byte private ID at bytes 2 to 7 of its
    /// little-endian form (ByteUtil.GetBytes).
    /// </summary>
    public class UnprotectedYubiToken : IDisposable
    {
        public ulong uniqueId;
        public int sessionCounter;
        public int useCounter;
        public int timestamp;

        public void Dispose()
        {
            uniqueId = 0;
            sessionCounter = useCounter = timestamp = 0;
        }
    }
}
