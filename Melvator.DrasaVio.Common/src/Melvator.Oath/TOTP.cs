using System;
using System.Security.Cryptography;
using log4net;
using Melvator.Util;

namespace Melvator.Oath
{
    public interface ITOTP
    {
        string GenerateTOTP(byte[] secret, DateTime utcNow, out long counter, int digits);
    }

    /// <summary>
    /// Time-based one-time passwords of RFC 6238 with the HMAC T: the HOTP (RFC 4226) of the
    /// number of time steps since t0 (seconds after the Unix epoch).
    /// </summary>
    public class TOTP<T> : ITOTP where T : HMAC, new()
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
            counter = TimeStep(utcNow);
            if (log != null)
            {
                log.DebugFormat("TOTP for time step {0}", counter);
            }
            return HOTP<T>.Generate(secret, counter, digits);
        }

        /// <summary>
        /// Whether otp (its length gives the digits) is the code of a time step within window
        /// steps of utcNow's step moved by drift. On a match drift becomes the matched offset from
        /// utcNow's step and counter the matched step; the nearest offset to drift wins.
        /// </summary>
        public bool ValidateTOTP(byte[] secret, DateTime utcNow, string otp, int window, ref int drift, out long counter)
        {
            long now = TimeStep(utcNow);
            for (int distance = 0; distance <= window; distance++)
            {
                foreach (int offset in new[] { drift - distance, drift + distance })
                {
                    if (HOTP<T>.Generate(secret, now + offset, otp.Length) == otp)
                    {
                        drift = offset;
                        counter = now + offset;
                        return true;
                    }
                }
            }
            counter = 0;
            return false;
        }

        private long TimeStep(DateTime utcNow)
        {
            return (DateTimeHelper.ToUnixTimestamp(utcNow) - t0) / stepSeconds;
        }
    }

    /// <summary>TOTP with HMAC-SHA1.</summary>
    public class TOTP : TOTP<HMACSHA1>
    {
        public TOTP(long t0, int stepSeconds, ILog log = null) : base(t0, stepSeconds, log) { }
    }

    /// <summary>TOTP with HMAC-SHA256.</summary>
    public class TOTPSHA256 : TOTP<HMACSHA256>
    {
        public TOTPSHA256(long t0, int stepSeconds) : base(t0, stepSeconds) { }
    }

    /// <summary>
    /// Counter-based one-time passwords of RFC 4226 with the HMAC T.
    /// </summary>
    public static class HOTP<T> where T : HMAC, new()
    {
        public static string Generate(byte[] secret, long counter, int digits)
        {
            byte[] message = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                message[i] = (byte)(counter >> (8 * (7 - i)));
            }
            byte[] hash;
            using (T hmac = new T())
            {
                hmac.Key = secret;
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
            return (binary % modulus).ToString().PadLeft(digits, '0');
        }
    }
}
