using System;
using System.Net;

namespace Melvator.DrasaVio.DataStore
{
    /// <summary>
    /// One token record of the data store. A store fills or writes only the properties named by
    /// the Fields it is given.
    /// </summary>
    public class DrasaVioKey
    {
        /// <summary>
        /// One bit per stored field. Names that callers spell differently are aliases with the
        /// same value. ToString() of an aliased value gives its last declared name on Mono, and the
        /// registry store names its values with ToString(), so its name is declared last. That
        /// holds only while the members are declared in ascending order of value (otherwise the
        /// runtime sorts them and the order of aliases is lost), so keep them in that order.
        /// </summary>
        [Flags]
        public enum Fields
        {
            None = 0,
            AESKey = 0x1,
            YubiKey = 0x1,
            AesKey = 0x1,
            CurrentCount = 0x2,
            OtpCounter = 0x2,
            Username = 0x4,
            DOMAIN = 0x8,
            Domain = 0x8,
            Timestamp = 0x10,
            PublicID = 0x20,
            PUBLIC_ID = 0x20,
            PublicId = 0x20,
            YubiUID = 0x40,
            SystemSecret = 0x40,
            SecretId = 0x40,
            PublicIdReadable = 0x80,
            CHALLENGE_SECRET = 0x100,
            ChallengeSecret = 0x100,
            SERIAL_NUMBER = 0x200,
            SerialNumber = 0x200,
            OATH_SECRET = 0x400,
            OathSecret = 0x400,
            OATH_INTERVAL = 0x800,
            OathInterval = 0x800,
            OathDrift = 0x1000,
            DESCRIPTIVE_ID = 0x2000,
            DescriptiveID = 0x2000,
            COUNTER_UPDATE_TIMESTAMP = 0x4000,
            LastUsed = 0x4000,
            CounterUpdateTimestamp = 0x4000,
            TOKEN_TYPE = 0x8000,
            KeyType = 0x8000,
            TokenType = 0x8000,
            LastValidOtp = 0x10000,
            LAST_MODIFIED = 0x20000,
            LastModified = 0x20000,
            OATH_TOKEN_TYPE = 0x40000,
            TokenAlgorithm = 0x40000,
            LastReplayOpenSourceSymbolic = 0x80000,
            LastReplayOpenSourceIP = 0x100000,
            OATH_COUNTER = 0x200000,
            OathCounter = 0x200000,
            OathDigits = 0x400000,
            ACTIVE = 0x800000,
            // Everything but the key's private identities (SecretId, PublicIdReadable).
            DISABLE_TOKEN_RETRIEVE = 0xFFFF3F,
            MFA = 0xFFFF3F,
            All = 0xFFFFFF,
        }

        /// <summary>
        /// Shared with the protocol's token type: one numbering for the store and the wire.
        /// Yubikey records are typed Local after their first validation. The key list and the
        /// audit log show a type by ToString(), and Mono picks among the aliases of a value by
        /// their places in the whole list, so no alias may be dropped or moved, used or not.
        /// </summary>
        public enum TokenTypes
        {
            Unknown = 0,
            Local = 1,
            Yubi = 1,
            YubKOTP = 1,
            YUBIKEY = 1,
            YubiOTP = 1,
            Yubikey = 1,
            TOTP = 2,
            DRASAVIO_OTP = 2,
            OATHTOTP = 2,
            Sms = 2,
            OATH = 2,
            Oath = 2,
            TOTP_RECOVERY = 3,
            DRASAVIO_OTP_WINDOWS_RESET_TOKEN = 3,
            OathTotp = 3,
            Webauthn = 3,
            RecoveryOath = 3,
            TOTP_GLOBAL = 4,
            DRASAVIO_OTP_WINDOWS_GLOBAL_OFFLINE_TOKEN = 4,
            OATHOTP = 4,
            Phone = 4,
            GLOBAL_OATH_TOTP = 4,
            TOTP_OANDA = 5,
            DRASAVIO_OTP_WINDOWS_OFFLINE_TOKEN = 5,
            OATHHOTP = 5,
            Email = 5,
            GLOBAL_OATH_HOTP = 5,
            Okta = 6,
            U2F = 7,
            DuoOTP = 8,
            DuoDevice = 8,
            Cloud = 9,
            Machine = 10,
            MachineHybrid = 11,
            OATHTOTP256 = 12,
        }

        /// <summary>
        /// The OATH HMAC; the validation handler takes OATHSHA256 for SHA-256 and anything else
        /// for SHA-1.
        /// </summary>
        public enum TokenAlgorithmType
        {
            None = 0,
            OATHSHA1 = 1,
            OATHSHA256 = 2,
        }

        public Fields RequestedFields { get; set; }

        public string PublicId { get; set; }
        public string PublicIdReadable { get; set; }
        public string SecretId { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        public string AesKey { get; set; }
        public string OathSecret { get; set; }
        public string ChallengeSecret { get; set; }
        public string DescriptiveID { get; set; }
        public string LastValidOtp { get; set; }
        public string LastReplayOpenSourceSymbolic { get; set; }
        public IPAddress LastReplayOpenSourceIP { get; set; }

        public int? SerialNumber { get; set; }
        public int? OtpCounter { get; set; }
        public int? Timestamp { get; set; }
        public int? OathInterval { get; set; }
        public int? OathDrift { get; set; }

        public TokenTypes? TokenType { get; set; }
        public TokenAlgorithmType? TokenAlgorithm { get; set; }

        /// <summary>UTC time of the last accepted OTP.</summary>
        public DateTime CounterUpdateTimestamp { get; set; }
        public DateTime LastModified { get; set; }
    }
}
