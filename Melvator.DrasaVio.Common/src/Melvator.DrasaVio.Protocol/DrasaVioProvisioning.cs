using ProtoBuf;

namespace Melvator.DrasaVio.Protocol
{
    /// <summary>
    /// The legacy provisioning request. PublicId is the token's clear public ID; AesKey and
    /// ChallengeResponseSecret are clear; AesProtectionKey (default: the public ID) wraps the
    /// AES key in the store, UpdateAesProtectionKey replaces it; Otp is the binary OTP
    /// (public ID and 16-byte block); PasswordHash is stored as given.
    /// </summary>
    [ProtoContract]
    public class DrasaVioProvisionRequest
    {
        [ProtoMember(1)] public byte[] PublicId { get; set; }
        [ProtoMember(2)] public DrasaVioBootstrapOperation BootstrapOperation { get; set; }
        [ProtoMember(3)] public DrasaVioProvisionSubType SubType { get; set; }
        [ProtoMember(4)] public string Username { get; set; }
        [ProtoMember(5)] public string Domain { get; set; }
        [ProtoMember(6)] public byte[] AesKey { get; set; }
        [ProtoMember(7)] public byte[] Otp { get; set; }
        [ProtoMember(8)] public byte[] PasswordHash { get; set; }
        [ProtoMember(9)] public byte[] AesProtectionKey { get; set; }
        [ProtoMember(10)] public byte[] UpdateAesProtectionKey { get; set; }
        [ProtoMember(11)] public DrasaVioTokenType TokenType { get; set; }
        [ProtoMember(12)] public byte[] OathSecret { get; set; }
        [ProtoMember(13)] public int? OathDrift { get; set; }
        [ProtoMember(14)] public int? OathInterval { get; set; }
        [ProtoMember(15)] public string DescriptiveID { get; set; }
        [ProtoMember(16)] public byte[] ChallengeResponseSecret { get; set; }
        [ProtoMember(17)] public uint SerialNumber { get; set; }
    }

    [ProtoContract]
    public class DrasaVioProvisionResponse
    {
        [ProtoMember(1)] public DrasaVioProvisionStatus Status { get; set; }
        [ProtoMember(2)] public byte[] PrivateId { get; set; }
    }

    /// <summary>
    /// The newer provisioning request: the public ID is PublicId, or taken from the modhex Otp.
    /// </summary>
    [ProtoContract]
    public class DrasaVioProvisionTokenRequest
    {
        [ProtoMember(1)] public byte[] PublicId { get; set; }
        [ProtoMember(2)] public string Otp { get; set; }
        [ProtoMember(3)] public DrasaVioBootstrapOperation BootstrapOperation { get; set; }
        [ProtoMember(4)] public DrasaVioTokenType TokenType { get; set; }
        [ProtoMember(5)] public DrasaVioProvisionTokenType ProvisionType { get; set; }
        [ProtoMember(6)] public string Username { get; set; }
        [ProtoMember(7)] public string Domain { get; set; }
        [ProtoMember(8)] public byte[] AesKey { get; set; }
        [ProtoMember(9)] public byte[] ChallengeResponseSecret { get; set; }
        [ProtoMember(10)] public uint SerialNumber { get; set; }
        [ProtoMember(11)] public string DescriptiveID { get; set; }
        [ProtoMember(12)] public byte[] OathSecret { get; set; }
        [ProtoMember(13)] public int? OathDrift { get; set; }
        [ProtoMember(14)] public int? OathInterval { get; set; }
        [ProtoMember(15)] public DrasaVioTokenAlgorithm TokenAlgorithm { get; set; }
    }

    [ProtoContract]
    public class DrasaVioProvisionTokenResponse
    {
        [ProtoMember(1)] public DrasaVioProvisionStatus Status { get; set; }
    }

    /// <summary>
    /// The legacy request answers with the upper-case names, the newer one with the others; the
    /// self-provisioning program reads BadParameter (no record of the key) as GeneralError.
    /// </summary>
    public enum DrasaVioProvisionStatus
    {
        SUCCESS = 0,
        Ok = 0,
        ALREADY_PROVISIONED = 1,
        AlreadyAssociated = 1,
        LOGIN_FAILED = 2,
        KEY_NOT_FOUND = 3,
        INVALID_DATA = 4,
        BadParameter = 5,
        GeneralError = 5,
        BootstrapMultiple = 6,
    }

    public enum DrasaVioProvisionSubType
    {
        NONE = 0,
        ASSOCIATE = 1,
        INIT_AND_ASSOCIATE = 2,
    }

    /// <summary>
    /// Not given (0): the legacy request adds the user to the bootstrap group, the newer one
    /// does not.
    /// </summary>
    public enum DrasaVioBootstrapOperation
    {
        BOOTSTRAP_NONE = 0,
        Unspecified = 0,
        BOOTSTRAP_CONTINUE = 1,
        Add = 1,
        None = 2,
    }

    public enum DrasaVioProvisionTokenType
    {
        NextAvailable = 0,
        AssociateExisting = 1,
    }
}
