using System;
using System.Security.Cryptography;
using log4net;
using Melvator.Util;

namespace Melvator.Oath
{
    /// <summary>
    /// Time-based one-time passwords of RFC 6238 with HMAC-SHA1: the HOTP (RFC 4226) of the
    /// number of time steps since t0 (seconds after the Unix epoch).
    /// </summary>
    public class TOTP
    {
        private readonly long t0;
        private readonly int stepSeconds;
        private readonly ILog log;

        public TOTP(long t0, int stepSeconds, ILog log = null)
        {
            this.t0 = t0;
            this.stepSeconds = stepSeconds;
            this.log = log;
        }

        /// <summary>
        /// The code of the time step holding utcNow (a UTC time), digits long with leading zeros;
        /// counter is that time step.
        /// </summary>
        public string GenerateTOTP(byte[] secret, DateTime utcNow, out long counter, int digits)
        {
            counter = (DateTimeHelper.ToUnixTimestamp(utcNow) - t0) / stepSeconds;
            byte[] message = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                message[i] = (byte)(counter >> (8 * (7 - i)));
            }
            byte[] hash;
            using (HMACSHA1 hmac = new HMACSHA1(secret))
            {
                hash = hmac.ComputeHash(message);
            }
            // Dynamic truncation: 31 bits from the offset the last nibble gives.
            int offset = hash[hash.Length - 1] & 0x0F;
            long binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            long modulus = 1;
            for (int i = 0; i < digits; i++)
            {
                modulus *= 10;
            }
            if (log != null)
            {
                log.DebugFormat("TOTP for time step {0}", counter);
            }
            return (binary % modulus).ToString().PadLeft(digits, '0');
        }
    }
}
