/*
 * Protobuf wire contracts for asking the service for settings and for looking up a user in the
 * name cache, with the status enums their responses carry. The numbered ProtoMember tags fix each
 * field's wire identity. Clone lets a caller copy a settings response, including its nested pair
 * list, before changing it. Several enum names are aliases that share one number, so two parts of
 * the program can use different names for the same wire value.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Melvator.DrasaVio.Protocol
{
    [ProtoContract]
    public class DrasaVioSettingsRequest
    {
        /// <summary>
        /// Nullable so that an unset flag or revision is left off the wire and reads back as null,
        /// which stays distinct from false or 0.
        /// </summary>
        [ProtoMember(1)] public bool? AllSettings { get; set; }
        [ProtoMember(2)] public string IfNotHash { get; set; }
        [ProtoMember(3)] public long? IfNotRevision { get; set; }
        [ProtoMember(4)] public bool? SupportGZ { get; set; }
        [ProtoMember(5)] public byte[] IPAddressCheck { get; set; }
        [ProtoMember(6)] public string SettingName { get; set; }
    }

    /// <summary>
    /// One setting, or the whole set as SettingPairs (or their gzipped serialized container).
    /// </summary>
    [ProtoContract]
    public class DrasaVioSettingsResponse
    {
        [ProtoMember(1)] public DrasaVioSettingsResponseStatus Status { get; set; }
        [ProtoMember(2)] public string SettingName { get; set; }
        [ProtoMember(3)] public string SettingValue { get; set; }
        [ProtoMember(4)] public List<DrasaVioSettingsResponse> SettingPairs { get; set; }
        [ProtoMember(5)] public byte[] SettingPairsGZ { get; set; }

        public DrasaVioSettingsResponse Clone()
        {
            // MemberwiseClone copies each field by reference, so the clone shares SettingPairsGZ's
            // byte array with the original; only the pair list is rebuilt below.
            var clone = (DrasaVioSettingsResponse)MemberwiseClone();
            if (SettingPairs != null)
            {
                // Each pair is cloned in turn, recursing through any nested SettingPairs, so
                // adding, removing or reassigning pairs in the clone leaves the original
                // untouched.
                clone.SettingPairs = SettingPairs.ConvertAll(p => p.Clone());
            }
            return clone;
        }
    }

    /// <summary>
    /// The service writes Ok/NotModified; the member-server cache reads the same values as
    /// ClientRevisionOutOfDate/ClientRevisionCurrent.
    /// </summary>
    public enum DrasaVioSettingsResponseStatus
    {
        /// <summary>
        /// Zero, the default of an unset status, reads as Error. Ok and ClientRevisionOutOfDate
        /// share 1, and NotModified and ClientRevisionCurrent share 2, so the two names of a pair
        /// compare equal.
        /// </summary>
        Error = 0,
        Ok = 1,
        ClientRevisionOutOfDate = 1,
        NotModified = 2,
        ClientRevisionCurrent = 2,
        Matched = 3,
        Missing = 4,
        NotFound = 5,
    }

    [ProtoContract]
    public class DrasaVioNLCacheLookupRequest
    {
        [ProtoMember(1)] public string DomainOrEmpty { get; set; }
        [ProtoMember(2)] public string UsernameOrUPN { get; set; }
    }

    [ProtoContract]
    public class DrasaVioNLCacheLookupResponse
    {
        [ProtoMember(1)] public DrasaVioLookupStatus Status { get; set; }
        [ProtoMember(2)] public string Username { get; set; }
        [ProtoMember(3)] public string Domain { get; set; }
        [ProtoMember(4)] public string FQDNDomain { get; set; }
        [ProtoMember(5)] public string UPN { get; set; }
    }

    /// <summary>
    /// Shared by the name-cache and the OTP lookups: NOT_FOUND is FailureUnknownPublicId,
    /// FOUND/Lookup_OK is Success.
    /// </summary>
    public enum DrasaVioLookupStatus
    {
        /// <summary>
        /// NOT_FOUND is 0, so a response whose Status was never set reads as not found.
        /// </summary>
        NOT_FOUND = 0,
        FailureUnknownPublicId = 0,
        FOUND = 1,
        Lookup_OK = 1,
        Success = 1,
        Failure = 2,
        InvalidProtocol = 3,
    }
}
