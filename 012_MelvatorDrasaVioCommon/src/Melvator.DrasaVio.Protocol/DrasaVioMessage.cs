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
        [ProtoMember(1)] public DrasaVioOperationIds OperationIds { get; set; }
        [ProtoMember(2)] public DrasaVioErrorMessage ErrorMessage { get; set; }
        [ProtoMember(3)] public bool MayCache { get; set; }

        [ProtoMember(10)] public DrasaVioSettingsRequest SettingsRequestMessage { get; set; }
        [ProtoMember(11)] public DrasaVioSettingsResponse SettingsResponseMessage { get; set; }
        [ProtoMember(12)] public DrasaVioNLCacheLookupRequest NLCacheLookupRequest { get; set; }
        [ProtoMember(13)] public DrasaVioNLCacheLookupResponse NLCacheLookupResponse { get; set; }

        /// <summary>
        /// The type of the request sub-message that is set, or null when none is. The service
        /// picks the handler factory registered for this type.
        /// </summary>
        public Type MessageType
        {
            get
            {
                object request = SettingsRequestMessage ?? (object)NLCacheLookupRequest;
                return request == null ? null : request.GetType();
            }
        }
    }

    [ProtoContract]
    public class DrasaVioInfrastructureRequest
    {
        [ProtoMember(1)] public DrasaVioOperationIds OperationId { get; set; }
        [ProtoMember(10)] public DrasaVioSettingsRequest SettingsRequestMessage { get; set; }
        [ProtoMember(12)] public DrasaVioNLCacheLookupRequest NLCacheLookupRequest { get; set; }
    }

    [ProtoContract]
    public class DrasaVioInfrastructureResponse
    {
        [ProtoMember(1)] public DrasaVioOperationIds OperationId { get; set; }
        [ProtoMember(2)] public DrasaVioErrorMessage ErrorMessage { get; set; }
        [ProtoMember(11)] public DrasaVioSettingsResponse SettingsResponseMessage { get; set; }
        [ProtoMember(13)] public DrasaVioNLCacheLookupResponse NLCacheLookupResponse { get; set; }
    }

    [ProtoContract]
    public class DrasaVioOperationIds
    {
        [ProtoMember(1)] public string ConnectionId { get; set; }
        [ProtoMember(2)] public long OperationId { get; set; }
    }

    [ProtoContract]
    public class DrasaVioErrorMessage
    {
        [ProtoMember(1)] public long Code { get; set; }
        [ProtoMember(2)] public string Message { get; set; }
    }
}
