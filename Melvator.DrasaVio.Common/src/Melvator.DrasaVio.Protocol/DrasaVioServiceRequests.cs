using System.Collections.Generic;
using ProtoBuf;

namespace Melvator.DrasaVio.Protocol
{
    /// <summary>
    /// Maps a token to the user who used it: by PublicIdHashString when it is 32 characters,
    /// otherwise by the public ID at the start of OtpString.
    /// </summary>
    [ProtoContract]
    public class DrasaVioCacheKeyMappingRequest
    {
        [ProtoMember(1)] public string PublicIdHashString { get; set; }
        [ProtoMember(2)] public string OtpString { get; set; }
        [ProtoMember(3)] public string Domain { get; set; }
        [ProtoMember(4)] public string Username { get; set; }
    }

    /// <summary>
    /// ID is the token's public ID hash (its data store key).
    /// </summary>
    [ProtoContract]
    public class DrasaVioDisableTokenRequest
    {
        [ProtoMember(1)] public string ID { get; set; }
        [ProtoMember(2)] public string Domain { get; set; }
        [ProtoMember(3)] public string Username { get; set; }
    }

    [ProtoContract]
    public class DrasaVioDisableTokenResponse
    {
        [ProtoMember(1)] public DrasaVioDisableTokenStatus Status { get; set; }
    }

    public enum DrasaVioDisableTokenStatus
    {
        TOKEN_DISABLED = 0,
        TOKEN_NOT_FOUND = 1,
    }

    [ProtoContract]
    public class DrasaVioGetComputersRequest
    {
        [ProtoMember(1)] public byte[] IPAddress { get; set; }
    }

    [ProtoContract]
    public class DrasaVioGetComputersResponse
    {
        [ProtoMember(1)] public DrasaVioGetComputerStatus Status { get; set; }
        [ProtoMember(2)] public List<DrasaVioComputerPair> ComputerPairs { get; set; }
    }

    /// <summary>
    /// A computer's name and the time its entry last changed, as a Windows file time.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public class DrasaVioComputerPair
    {
        public DrasaVioComputerPair(string computerName, long lastModified)
        {
            ComputerName = computerName;
            LastModified = lastModified;
        }

        [ProtoMember(1)] public string ComputerName { get; set; }
        [ProtoMember(2)] public long LastModified { get; set; }
    }

    public enum DrasaVioGetComputerStatus
    {
        COMPUTER_FOUND = 0,
        ERROR_COMPUTER_NOT_FOUND = 1,
    }

    [ProtoContract]
    public class DrasaVioSetComputerLocation
    {
        [ProtoMember(1)] public string ComputerName { get; set; }
        [ProtoMember(2)] public byte[] IPAddress { get; set; }
    }

    /// <summary>
    /// PublicIdHash is the bytes of the token's public ID hash (its data store key in hex).
    /// </summary>
    [ProtoContract]
    public class DrasaVioGetOtpRequest
    {
        [ProtoMember(1)] public byte[] PublicIdHash { get; set; }
        [ProtoMember(2)] public string Domain { get; set; }
        [ProtoMember(3)] public string Username { get; set; }
    }

    [ProtoContract]
    public class DrasaVioGetOtpResponse
    {
        [ProtoMember(1)] public DrasaVioGetOtpStatus Status { get; set; }
        [ProtoMember(2)] public string Otp { get; set; }
    }

    /// <summary>
    /// The service writes OTP_RETURNED; the management program reads the same value as Success.
    /// </summary>
    public enum DrasaVioGetOtpStatus
    {
        Success = 0,
        OTP_RETURNED = 0,
        UNKNOWN_PUBLIC_ID = 1,
        INVALID_TOKEN_TYPE = 2,
    }

    [ProtoContract]
    public class DrasaVioUPNPair
    {
        [ProtoMember(1)] public string UPN { get; set; }
        [ProtoMember(2)] public string Domain { get; set; }
        [ProtoMember(3)] public string Username { get; set; }
    }

    [ProtoContract]
    public class DrasaVioGetUPNMapRequest
    {
        [ProtoMember(1)] public DrasaVioUPNPair Find { get; set; }
    }

    [ProtoContract]
    public class DrasaVioGetUPNMapResponse
    {
        [ProtoMember(1)] public DrasaVioLookupStatus Status { get; set; }
        [ProtoMember(2)] public DrasaVioUPNPair Found { get; set; }
    }

    [ProtoContract]
    public class DrasaVioSetUPNMapRequest
    {
        [ProtoMember(1)] public DrasaVioUPNPair Store { get; set; }
    }

    [ProtoContract]
    public class DrasaVioGetUserPinRequest
    {
        [ProtoMember(1)] public string Domain { get; set; }
        [ProtoMember(2)] public string Username { get; set; }
    }

    [ProtoContract]
    public class DrasaVioGetUserPinResponse
    {
        [ProtoMember(1)] public DrasaVioGetUserPinStatus Status { get; set; }
        [ProtoMember(2)] public string Hash { get; set; }
        [ProtoMember(3)] public int? Length { get; set; }
    }

    /// <summary>
    /// The service writes PIN_HASH_RETURNED/NO_PIN_CONFIGURED; the RADIUS handler reads the same
    /// values as Found/NotFound.
    /// </summary>
    public enum DrasaVioGetUserPinStatus
    {
        Found = 0,
        PIN_HASH_RETURNED = 0,
        NotFound = 1,
        NO_PIN_CONFIGURED = 1,
    }

    [ProtoContract]
    public class DrasaVioSetUserPinRequest
    {
        [ProtoMember(1)] public string Domain { get; set; }
        [ProtoMember(2)] public string Username { get; set; }
        [ProtoMember(3)] public string Hash { get; set; }
        [ProtoMember(4)] public int? Length { get; set; }
    }

    /// <summary>
    /// Asks for the AES key of the YubiKey with this (clear) public ID, for its owner.
    /// </summary>
    [ProtoContract]
    public class DrasaVioKeyRequest
    {
        [ProtoMember(1)] public byte[] PublicId { get; set; }
        [ProtoMember(2)] public string Username { get; set; }
        [ProtoMember(3)] public string Domain { get; set; }
    }

    [ProtoContract]
    public class DrasaVioKeyResponse
    {
        [ProtoMember(1)] public DrasaVioKeyStatus Status { get; set; }
        [ProtoMember(2)] public byte[] AesKey { get; set; }
    }

    public enum DrasaVioKeyStatus
    {
        Ok = 0,
        BadKey = 1,
        BadIdentity = 2,
    }

    /// <summary>
    /// An empty RestrictToTokenTypes asks for YubiOTP, OATH, U2F and DuoDevice tokens.
    /// </summary>
    [ProtoContract]
    public class DrasaVioListTokensRequest
    {
        [ProtoMember(1)] public string Username { get; set; }
        [ProtoMember(2)] public string Domain { get; set; }
        [ProtoMember(3)] public List<DrasaVioTokenType> RestrictToTokenTypes { get; set; }
    }

    [ProtoContract]
    public class DrasaVioListTokensResponse
    {
        [ProtoMember(1)] public DrasaVioListTokensStatus Status { get; set; }
        [ProtoMember(2)] public List<DrasaVioToken> Tokens { get; set; }
    }

    public enum DrasaVioListTokensStatus
    {
        SUCCESS = 0,
        NO_SUCH_TOKENS = 1,
    }

    /// <summary>
    /// One token of a user: ID is its public ID hash, the times are ISO 8601 ("o").
    /// </summary>
    [ProtoContract]
    public class DrasaVioToken
    {
        [ProtoMember(1)] public string ID { get; set; }
        [ProtoMember(2)] public DrasaVioTokenType TokenType { get; set; }
        [ProtoMember(3)] public string Description { get; set; }
        [ProtoMember(4)] public string LastModified { get; set; }
        [ProtoMember(5)] public string LastUsed { get; set; }
        [ProtoMember(6)] public bool Enabled { get; set; }
    }

    /// <summary>
    /// A client's event for the service's event log, under the logger named EventSource.
    /// </summary>
    [ProtoContract]
    public class DrasaVioLogEventRequest
    {
        [ProtoMember(1)] public string EventSource { get; set; }
        [ProtoMember(2)] public DrasaVioEventType EventType { get; set; }
        [ProtoMember(3)] public uint EventID { get; set; }
        [ProtoMember(4)] public string Message { get; set; }
    }

    public enum DrasaVioEventType
    {
        INFO = 0,
        WARN = 1,
        ERROR = 2,
    }

    /// <summary>
    /// Asks whether Username has any DPAPI key, or else for the key of the YubiKey whose OTP is
    /// OtpString, or else for the key with SerialNumber.
    /// </summary>
    [ProtoContract]
    public class DrasaVioRetrieveDpapiKeyRequest
    {
        [ProtoMember(1)] public string Username { get; set; }
        [ProtoMember(2)] public string Domain { get; set; }
        [ProtoMember(3)] public string OtpString { get; set; }
        [ProtoMember(4)] public uint SerialNumber { get; set; }
    }

    [ProtoContract]
    public class DrasaVioRetrieveDpapiKeyResponse
    {
        [ProtoMember(1)] public DrasaVioRetrieveDpapiKeyStatus Status { get; set; }
        [ProtoMember(2)] public string Domain { get; set; }
        [ProtoMember(3)] public string Username { get; set; }
        [ProtoMember(4)] public byte[] Challenge { get; set; }
        [ProtoMember(5)] public byte[] EncryptedKey { get; set; }
        [ProtoMember(6)] public byte[] Response { get; set; }
    }

    public enum DrasaVioRetrieveDpapiKeyStatus
    {
        KEY_FOUND = 0,
        UNKNOWN_KEY = 1,
    }

    /// <summary>
    /// Replaces a user's DPAPI keys: one response to CommonChallenge per key, by serial number
    /// or by public ID hash. ClearOfflineKeys also removes the user's global offline OATH tokens.
    /// </summary>
    [ProtoContract]
    public class DrasaVioSetDpapiKeysRequest
    {
        [ProtoMember(1)] public string Domain { get; set; }
        [ProtoMember(2)] public string Username { get; set; }
        [ProtoMember(3)] public byte[] CommonChallenge { get; set; }
        [ProtoMember(4)] public List<DrasaVioDpapiKeyPair> SerialNumbersAndResponses { get; set; }
        [ProtoMember(5)] public List<DrasaVioDpapiKeyPair> PublicIDHashesAndResponses { get; set; }
        [ProtoMember(6)] public bool ClearOfflineKeys { get; set; }
    }

    [ProtoContract]
    public class DrasaVioDpapiKeyPair
    {
        [ProtoMember(1)] public uint SerialNumber { get; set; }
        [ProtoMember(2)] public string PublicIDHash { get; set; }
        [ProtoMember(3)] public byte[] Response { get; set; }
    }
}
