using System.Collections.Generic;
using ProtoBuf;

namespace Melvator.DrasaVio.Protocol
{
    /// <summary>
    /// Validates a one-time passcode: Otp (a YubiKey OTP's bytes) or OtpString (a modhex YubiKey
    /// OTP, "user-otp" or "user-digits" for OATH). SourceIP is 4 or 16 bytes.
    /// </summary>
    [ProtoContract]
    public class DrasaVioValidationRequest
    {
        [ProtoMember(1)] public byte[] Otp { get; set; }
        [ProtoMember(2)] public string OtpString { get; set; }
        [ProtoMember(3)] public DrasaVioValidationStrategy Strategy { get; set; }
        [ProtoMember(4)] public List<DrasaVioTokenType> RestrictToTokenTypes { get; set; }
        [ProtoMember(5)] public DrasaVioLogonLevel LogonLevel { get; set; }
        [ProtoMember(6)] public string Source { get; set; }
        [ProtoMember(7)] public byte[] SourceIP { get; set; }
        [ProtoMember(8)] public byte[] AesProtectionKey { get; set; }

        public override string ToString()
        {
            return string.Format("OTP {0} strategy {1} level {2} source {3}", OtpString, Strategy, LogonLevel, Source);
        }
    }

    [ProtoContract]
    public class DrasaVioValidationResponse
    {
        [ProtoMember(1)] public DrasaVioValidationStatus Status { get; set; }
        [ProtoMember(2)] public string Username { get; set; }
        [ProtoMember(3)] public string Domain { get; set; }
        [ProtoMember(4)] public string FQDNDomain { get; set; }
        [ProtoMember(5)] public string UPN { get; set; }
        [ProtoMember(6)] public byte[] PrivateId { get; set; }
        [ProtoMember(7)] public DrasaVioUserType UserType { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1}\\{2} ({3})", Status, Domain, Username, UserType);
        }
    }

    /// <summary>
    /// The service writes GeneralError; the RADIUS handler reads the same value as Failure.
    /// </summary>
    public enum DrasaVioValidationStatus
    {
        Failure = 0,
        GeneralError = 0,
        Success = 1,
        Replay = 2,
        NoMatchingRecord = 3,
        InvalidOtpSuppliedClientError = 4,
    }

    /// <summary>
    /// Only the two replay-window strategies let a used OTP through (in an open window); every
    /// other strategy refuses replays and updates the counters.
    /// </summary>
    public enum DrasaVioValidationStrategy
    {
        NotProvided = 0,
        ValidateOnly = 1,
        ValidateNoStateChange = 1,
        ValidateAndOpenReplayWindow = 2,
        ValidateAndOpenReplayWindowForAes = 3,
        ValidateAndIncrementBadPassword = 4,
    }

    /// <summary>
    /// Local: an interactive logon at the machine, which gets a short same-source cache window.
    /// </summary>
    public enum DrasaVioLogonLevel
    {
        NotProvided = 0,
        Local = 1,
    }

    /// <summary>
    /// Local: the store holds a password hash for the user; External: found only in the local
    /// key-mapping cache; otherwise Remote (validation) or Synced (lookup), the same value.
    /// </summary>
    public enum DrasaVioUserType
    {
        Synced = 0,
        Remote = 0,
        Local = 1,
        External = 2,
    }

    /// <summary>
    /// Finds the owner of an OTP (OtpString) or of a user name. PublicId is the RADIUS handler's
    /// name for the Domain scope.
    /// </summary>
    [ProtoContract]
    public class DrasaVioLookupRequest
    {
        [ProtoMember(1)] public string OtpString { get; set; }
        [ProtoMember(2)] public string Username { get; set; }
        [ProtoMember(3)] public string Domain { get; set; }
        [ProtoMember(4)] public DrasaVioLookupScope Scope { get; set; }
        [ProtoMember(5)] public List<DrasaVioTokenType> RestrictToTokenTypes { get; set; }

        public override string ToString()
        {
            return string.Format("OTP {0} user {1}\\{2} scope {3}", OtpString, Domain, Username, Scope);
        }
    }

    [ProtoContract]
    public class DrasaVioLookupResponse
    {
        [ProtoMember(1)] public DrasaVioLookupStatus Status { get; set; }
        [ProtoMember(2)] public string Username { get; set; }
        [ProtoMember(3)] public string Domain { get; set; }
        [ProtoMember(4)] public string FQDNDomain { get; set; }
        [ProtoMember(5)] public string UPN { get; set; }
        [ProtoMember(6)] public DrasaVioUserType UserType { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1}\\{2} ({3})", Status, Domain, Username, UserType);
        }
    }

    public enum DrasaVioLookupScope
    {
        Unknown = 0,
        PublicId = 1,
        Domain = 1,
        Workstation = 2,
        Serviceable = 3,
        User = 4,
    }

    /// <summary>
    /// Asks for HMAC-SHA1 responses to Challenge (1 to 63 bytes) from each of the user's
    /// YubiKeys with a challenge secret, and for the user's global offline OATH tokens.
    /// </summary>
    [ProtoContract]
    public class DrasaVioGetHmacResponsesRequest
    {
        [ProtoMember(1)] public string Username { get; set; }
        [ProtoMember(2)] public string Domain { get; set; }
        [ProtoMember(3)] public byte[] Challenge { get; set; }

        public override string ToString()
        {
            return string.Format("{0}\\{1}", Domain, Username);
        }
    }

    [ProtoContract]
    public class DrasaVioGetHmacResponsesResponse
    {
        [ProtoMember(1)] public DrasaVioGetHmacResponsesStatus Status { get; set; }
        [ProtoMember(2)] public List<DrasaVioHmacResponsePair> HmacResponsePairs { get; set; }
        [ProtoMember(3)] public List<ProvisionToken> OfflineTokens { get; set; }

        public override string ToString()
        {
            return string.Format("{0}, {1} responses, {2} offline tokens", Status,
                HmacResponsePairs == null ? 0 : HmacResponsePairs.Count, OfflineTokens == null ? 0 : OfflineTokens.Count);
        }
    }

    public enum DrasaVioGetHmacResponsesStatus
    {
        CHALLENGE_RESPONED = 0,
        ERROR_INVALID_CHALLENGE = 1,
        ERROR_UNKNOWN_USER = 2,
    }

    /// <summary>
    /// One key's response: its serial number, its public ID hash and HMAC-SHA1(secret, challenge).
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public class DrasaVioHmacResponsePair
    {
        public DrasaVioHmacResponsePair(long serialNumber, string publicId, byte[] response)
        {
            SerialNumber = serialNumber;
            PublicId = publicId;
            Response = response;
        }

        [ProtoMember(1)] public long SerialNumber { get; set; }
        [ProtoMember(2)] public string PublicId { get; set; }
        [ProtoMember(3)] public byte[] Response { get; set; }
    }

    /// <summary>
    /// An OATH token handed to a client for offline use, with its clear secret.
    /// </summary>
    [ProtoContract]
    public class ProvisionToken
    {
        [ProtoMember(1)] public byte[] PublicId { get; set; }
        [ProtoMember(2)] public string DescriptiveID { get; set; }
        [ProtoMember(3)] public int? OathInterval { get; set; }
        [ProtoMember(4)] public byte[] OathSecret { get; set; }
    }
}
