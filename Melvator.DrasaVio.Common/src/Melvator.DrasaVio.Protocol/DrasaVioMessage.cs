/*
 * Defines the protobuf wire contracts of the service protocol: the full DrasaVioMessage envelope,
 * two narrower infrastructure envelopes, and the operation-id and error records they carry. The
 * infrastructure envelopes reuse DrasaVioMessage's field numbers for the sub-messages they share,
 * so the same bytes can be read as either type. MessageType scans the request sub-messages in a
 * fixed order and returns the type of the first one found; the service dispatches on that type.
 * The field numbers, not the property names, identify each field on the wire, so renaming a
 * property is harmless but renumbering breaks existing peers.
 */
using System;
using ProtoBuf;

namespace Melvator.DrasaVio.Protocol
{
    /// <summary>
    /// The one envelope of the service protocol: at most one request or response sub-message is
    /// set. The infrastructure envelopes give the sub-messages they share the same field numbers,
    /// so their bytes read as this message and back.
    /// </summary>
    [ProtoContract]
    public class DrasaVioMessage
    {
        /// <summary>
        /// Fields 1 and 2 sit outside the request/response pairs: they carry the correlation ids
        /// and the failure, if any, for whatever sub-message is set.
        /// </summary>
        [ProtoMember(1)] public DrasaVioOperationIds OperationIds { get; set; }
        [ProtoMember(2)] public DrasaVioErrorMessage ErrorMessage { get; set; }
        [ProtoMember(3)] public bool MayCache { get; set; }
        /// <summary>
        /// Requests and responses mostly take consecutive numbers (4/5, 6/7, 8/9 and so on).
        /// Requests 20, 29, 32, 37, 40 and 41 have no response field here.
        /// </summary>
        [ProtoMember(4)] public DrasaVioValidationRequest ValidationRequestMessage { get; set; }
        [ProtoMember(5)] public DrasaVioValidationResponse ValidationResponseMessage { get; set; }
        [ProtoMember(6)] public DrasaVioLookupRequest LookupRequestMessage { get; set; }
        [ProtoMember(7)] public DrasaVioLookupResponse LookupResponseMessage { get; set; }
        [ProtoMember(8)] public DrasaVioGetHmacResponsesRequest GetHmacResponsesRequestMessage { get; set; }
        [ProtoMember(9)] public DrasaVioGetHmacResponsesResponse GetHmacResponsesResponseMessage { get; set; }

        /// <summary>
        /// Fields 10 to 13 also appear, with the same numbers, in the infrastructure envelopes
        /// below.
        /// </summary>
        [ProtoMember(10)] public DrasaVioSettingsRequest SettingsRequestMessage { get; set; }
        [ProtoMember(11)] public DrasaVioSettingsResponse SettingsResponseMessage { get; set; }
        [ProtoMember(12)] public DrasaVioNLCacheLookupRequest NLCacheLookupRequest { get; set; }
        [ProtoMember(13)] public DrasaVioNLCacheLookupResponse NLCacheLookupResponse { get; set; }

        /// <summary>
        /// Numbers 14 to 19 are unused here. Number 42, also free here, is taken by
        /// DrasaVioInfrastructureRequest.Domain.
        /// </summary>
        [ProtoMember(20)] public DrasaVioCacheKeyMappingRequest CacheKeyMappingRequestMessage { get; set; }
        [ProtoMember(21)] public DrasaVioDisableTokenRequest DisableTokenRequestMessage { get; set; }
        [ProtoMember(22)] public DrasaVioDisableTokenResponse DisableTokenResponseMessage { get; set; }
        [ProtoMember(23)] public DrasaVioGetComputersRequest GetComputersRequestMessage { get; set; }
        [ProtoMember(24)] public DrasaVioGetComputersResponse GetComputersResponseMessage { get; set; }
        [ProtoMember(25)] public DrasaVioGetOtpRequest GetOtpRequestMessage { get; set; }
        [ProtoMember(26)] public DrasaVioGetOtpResponse GetOtpResponseMessage { get; set; }
        [ProtoMember(27)] public DrasaVioGetUPNMapRequest GetUPNMapRequest { get; set; }
        [ProtoMember(28)] public DrasaVioGetUPNMapResponse GetUPNMapResponse { get; set; }
        [ProtoMember(29)] public DrasaVioSetUPNMapRequest SetUPNMapRequest { get; set; }
        [ProtoMember(30)] public DrasaVioGetUserPinRequest GetUserPinRequestMessage { get; set; }
        [ProtoMember(31)] public DrasaVioGetUserPinResponse GetUserPinResponseMessage { get; set; }
        [ProtoMember(32)] public DrasaVioSetUserPinRequest SetUserPinRequestMessage { get; set; }
        [ProtoMember(33)] public DrasaVioKeyRequest KeyRequestMessage { get; set; }
        [ProtoMember(34)] public DrasaVioKeyResponse KeyResponseMessage { get; set; }
        [ProtoMember(35)] public DrasaVioListTokensRequest ListTokensRequestMessage { get; set; }
        [ProtoMember(36)] public DrasaVioListTokensResponse ListTokensResponseMessage { get; set; }
        [ProtoMember(37)] public DrasaVioLogEventRequest LogEventRequestMessage { get; set; }
        [ProtoMember(38)] public DrasaVioRetrieveDpapiKeyRequest RetrieveDpapiKeyRequestMessage { get; set; }
        [ProtoMember(39)] public DrasaVioRetrieveDpapiKeyResponse RetrieveDpapiKeyResponseMessage { get; set; }
        [ProtoMember(40)] public DrasaVioSetComputerLocation SetComputerLocationMessage { get; set; }
        [ProtoMember(41)] public DrasaVioSetDpapiKeysRequest SetDpapiKeysRequestMessage { get; set; }
        /// <summary>
        /// The legacy provisioning pair (60/61) exists only in this envelope; the newer pair
        /// (62/63) is shared with the infrastructure envelopes.
        /// </summary>
        [ProtoMember(60)] public DrasaVioProvisionRequest ProvisionRequestMessage { get; set; }
        [ProtoMember(61)] public DrasaVioProvisionResponse ProvisionResponseMessage { get; set; }
        [ProtoMember(62)] public DrasaVioProvisionTokenRequest ProvisionTokenRequestMessage { get; set; }
        [ProtoMember(63)] public DrasaVioProvisionTokenResponse ProvisionTokenResponseMessage { get; set; }
        /// <summary>Request and reply of the RADIUS handler (one class for both).</summary>
        [ProtoMember(70)] public DrasaVioNpsRadiusMessage NpsRadiusMessage { get; set; }

        /// <summary>
        /// The type of the request sub-message that is set, or null when none is. The service
        /// picks the handler factory registered for this type.
        /// </summary>
        public Type MessageType
        {
            get
            {
                // The ?? chain groups from the right, so the (object) cast on the last operand
                // makes every step typed object and lets unrelated types be chained. If both
                // SettingsRequestMessage and ValidationRequestMessage were set, the settings
                // request would win because it comes first. NpsRadiusMessage is checked last, and
                // a reply carrying it also yields a type.
                object request = SettingsRequestMessage ?? NLCacheLookupRequest
                    ?? CacheKeyMappingRequestMessage ?? DisableTokenRequestMessage ?? GetComputersRequestMessage
                    ?? GetOtpRequestMessage ?? GetUPNMapRequest ?? SetUPNMapRequest ?? GetUserPinRequestMessage
                    ?? SetUserPinRequestMessage ?? KeyRequestMessage ?? ListTokensRequestMessage
                    ?? LogEventRequestMessage ?? RetrieveDpapiKeyRequestMessage ?? SetComputerLocationMessage
                    ?? ProvisionRequestMessage ?? ProvisionTokenRequestMessage
                    ?? SetDpapiKeysRequestMessage ?? ValidationRequestMessage ?? LookupRequestMessage
                    ?? GetHmacResponsesRequestMessage ?? (object)NpsRadiusMessage;
                // This is null for a message holding only responses, an error or ids.
                return request == null ? null : request.GetType();
            }
        }
    }

    /// <summary>
    /// A request envelope limited to nine request kinds. Each property keeps DrasaVioMessage's
    /// number even where its name differs, as with OperationId for field 1.
    /// </summary>
    [ProtoContract]
    public class DrasaVioInfrastructureRequest
    {
        [ProtoMember(1)] public DrasaVioOperationIds OperationId { get; set; }
        [ProtoMember(4)] public DrasaVioValidationRequest ValidationRequestMessage { get; set; }
        [ProtoMember(6)] public DrasaVioLookupRequest LookupRequestMessage { get; set; }
        [ProtoMember(10)] public DrasaVioSettingsRequest SettingsRequestMessage { get; set; }
        [ProtoMember(12)] public DrasaVioNLCacheLookupRequest NLCacheLookupRequest { get; set; }
        [ProtoMember(25)] public DrasaVioGetOtpRequest GetOtpRequest { get; set; }
        [ProtoMember(30)] public DrasaVioGetUserPinRequest GetUserPinRequest { get; set; }
        [ProtoMember(35)] public DrasaVioListTokensRequest ListTokensRequestMessage { get; set; }
        /// <summary>
        /// Domain uses number 42, which DrasaVioMessage does not define, so reading these bytes as
        /// DrasaVioMessage leaves Domain out.
        /// </summary>
        [ProtoMember(62)] public DrasaVioProvisionTokenRequest ProvisionTokenRequestMessage { get; set; }
        /// <summary>The domain the request is for (no twin in DrasaVioMessage).</summary>
        [ProtoMember(42)] public string Domain { get; set; }
    }

    /// <summary>
    /// The response counterpart: each field number matches the same sub-message in DrasaVioMessage,
    /// including ErrorMessage on 2.
    /// </summary>
    [ProtoContract]
    public class DrasaVioInfrastructureResponse
    {
        [ProtoMember(1)] public DrasaVioOperationIds OperationId { get; set; }
        [ProtoMember(2)] public DrasaVioErrorMessage ErrorMessage { get; set; }
        [ProtoMember(5)] public DrasaVioValidationResponse ValidationResponseMessage { get; set; }
        [ProtoMember(7)] public DrasaVioLookupResponse LookupResponseMessage { get; set; }
        [ProtoMember(11)] public DrasaVioSettingsResponse SettingsResponseMessage { get; set; }
        [ProtoMember(13)] public DrasaVioNLCacheLookupResponse NLCacheLookupResponse { get; set; }
        [ProtoMember(26)] public DrasaVioGetOtpResponse GetOtpResponse { get; set; }
        [ProtoMember(31)] public DrasaVioGetUserPinResponse GetUserPinResponse { get; set; }
        [ProtoMember(36)] public DrasaVioListTokensResponse ListTokensResponseMessage { get; set; }
        [ProtoMember(63)] public DrasaVioProvisionTokenResponse ProvisionTokenResponseMessage { get; set; }
    }

    /// <summary>
    /// Holds the same pair of values that LogContext keeps per thread: a connection string and a
    /// long operation count.
    /// </summary>
    [ProtoContract]
    public class DrasaVioOperationIds
    {
        [ProtoMember(1)] public string ConnectionId { get; set; }
        [ProtoMember(2)] public long OperationId { get; set; }
    }

    [ProtoContract]
    public class DrasaVioErrorMessage
    {
        /// <summary>
        /// Code is a long, so values of DrasaVioProtocolCodes (a long-based enum) fit without
        /// narrowing.
        /// </summary>
        [ProtoMember(1)] public long Code { get; set; }
        [ProtoMember(2)] public string Message { get; set; }
    }
}
