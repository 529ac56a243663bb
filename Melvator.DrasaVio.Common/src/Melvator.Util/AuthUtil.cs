using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Melvator.DrasaVio;
using Melvator.DrasaVio.Settings;
using Melvator.YubiAuth;

namespace Melvator.Util
{
    public static class AuthUtil
    {
        private const int OTP_BODY_LENGTH = 32;

        public enum OTPType
        {
            OTPTYPE_UNKNOWN = 0,
            Unknown = 0,
            otp_unknown = 0,
            YUBIKEY = 1,
            Yubikey = 1,
            OTPTYPE_YUBIKEY = 1,
            OATH = 2,
            OTPTYPE_OATH = 2,
        }

        /// <summary>
        /// An OTP found in a logon: otp_string_short is the bare OTP, otp_string what lookup and
        /// validation take ("user-otp" when a user is known), password what is left of a password
        /// that carried the OTP.
        /// </summary>
        public struct ParsedOTPData
        {
            public OTPType otp_type;
            public string otp_string;
            public string otp_string_short;
            public string username;
            public string password;
        }

        /// <summary>
        /// Whether hash (hex, either case) is the user's PIN hash of pin: SHA-256 of the UTF-8 of
        /// "domain\username:pin", domain in upper case and user name in lower case.
        /// </summary>
        public static bool UserPinHashMatches(string hash, string domain, string username, string pin)
        {
            string salted = (domain ?? "").ToUpperInvariant() + "\\" + (username ?? "").ToLowerInvariant() + ":" + pin;
            using (SHA256 sha = SHA256.Create())
            {
                return string.Equals(hash, Hex.Encode(sha.ComputeHash(Encoding.UTF8.GetBytes(salted))), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Splits "DOMAIN\user" at the first backslash; a name without one has a null domain.
        /// </summary>
        public static void ParseUsername(string fullyQualifiedUsername, out string domain, out string username)
        {
            int backslash = fullyQualifiedUsername.IndexOf('\\');
            domain = backslash < 0 ? null : fullyQualifiedUsername.Substring(0, backslash);
            username = fullyQualifiedUsername.Substring(backslash + 1);
        }

        public static bool IsModHex(string s)
        {
            return s.All(c => ModHex.MODHEX.IndexOf(c) >= 0);
        }

        /// <summary>
        /// TryParseOTPAndCredentials with the context's settings.
        /// </summary>
        public static bool TryParseOTPAndCredentials(IAuthContext context, string usernameOrOtp, string password, out ParsedOTPData parsed)
        {
            return TryParseOTPAndCredentials(context.Settings, usernameOrOtp, password, out parsed);
        }

        /// <summary>
        /// Finds an OTP in "otp", "user-otp" (or "user+otp"), or at the end of a password given as
        /// "password-otp". A YubiKey OTP is modhex, a public ID followed by a 32-character body; an
        /// OATH OTP is OathOTPLength digits. Returns false, with OTPTYPE_UNKNOWN, when there is none.
        /// </summary>
        public static bool TryParseOTPAndCredentials(ISettings settings, string usernameOrOtp, string password, out ParsedOTPData parsed)
        {
            parsed = new ParsedOTPData();
            int oathLength = int.Parse(settings.GetString("OathOTPLength", "6"));
            string candidate = password ?? usernameOrOtp;
            if (string.IsNullOrEmpty(candidate))
            {
                return false;
            }
            int split = candidate.LastIndexOfAny(password == null ? new[] { '-', '+' } : new[] { '-' });
            string otp = candidate.Substring(split + 1);
            if (otp.Length > OTP_BODY_LENGTH && IsModHex(otp.ToLowerInvariant()))
            {
                parsed.otp_type = OTPType.OTPTYPE_YUBIKEY;
                otp = otp.ToLowerInvariant();
            }
            else if (otp.Length == oathLength && otp.All(char.IsDigit))
            {
                parsed.otp_type = OTPType.OTPTYPE_OATH;
            }
            else
            {
                return false;
            }
            parsed.otp_string_short = otp;
            if (password == null)
            {
                parsed.username = split > 0 ? candidate.Substring(0, split) : null;
            }
            else
            {
                parsed.username = usernameOrOtp;
                parsed.password = split >= 0 ? candidate.Substring(0, split) : "";
            }
            parsed.otp_string = string.IsNullOrEmpty(parsed.username) ? otp : parsed.username + "-" + otp;
            return true;
        }
    }
}
