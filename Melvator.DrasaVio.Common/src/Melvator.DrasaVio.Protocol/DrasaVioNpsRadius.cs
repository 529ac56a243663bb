using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ProtoBuf;

namespace Melvator.DrasaVio.Protocol
{
    /// <summary>
    /// A RADIUS Access-Request that the NPS extension forwards (RequestRadiusAttributes), and the
    /// decision it gets back: MessageType, the attributes to put in the response (Response) and
    /// the changes to the request's own attributes (Request).
    /// </summary>
    [ProtoContract]
    public class DrasaVioNpsRadiusMessage
    {
        [ProtoMember(1)] public NpsRadiusExtensionPoint ExtensionPoint { get; set; }
        [ProtoMember(2)] public NpsRadiusCode MessageType { get; set; }
        [ProtoMember(3)] public List<NpsRadiusAttribute> RequestRadiusAttributes { get; set; } = new List<NpsRadiusAttribute>();
        [ProtoMember(4)] public NpsRadiusAttributeChanges Request { get; set; } = new NpsRadiusAttributeChanges();
        [ProtoMember(5)] public NpsRadiusAttributeChanges Response { get; set; } = new NpsRadiusAttributeChanges();

        public DrasaVioNpsRadiusMessage() { }

        /// <summary>
        /// A reply to the request: its extension point, code and attributes, with no changes yet.
        /// </summary>
        public DrasaVioNpsRadiusMessage(DrasaVioNpsRadiusMessage request)
        {
            ExtensionPoint = request.ExtensionPoint;
            MessageType = request.MessageType;
            RequestRadiusAttributes = new List<NpsRadiusAttribute>(request.RequestRadiusAttributes);
        }

        public void ClearAllAttributes()
        {
            RequestRadiusAttributes.Clear();
            Request.Attributes.Clear();
            Response.Attributes.Clear();
        }

        /// <summary>
        /// The attribute types only: values (the password) are not shown.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1} attributes [{2}] request changes [{3}] response [{4}]", ExtensionPoint, MessageType,
                string.Join(",", RequestRadiusAttributes.Select(a => a.AttributeType)), Request, Response);
        }
    }

    /// <summary>
    /// Attributes to set, one per type; an attribute without a value removes that type.
    /// </summary>
    [ProtoContract]
    public class NpsRadiusAttributeChanges
    {
        [ProtoMember(1)] public List<NpsRadiusAttribute> Attributes { get; set; } = new List<NpsRadiusAttribute>();

        /// <summary>
        /// An integer attribute's value is its 4 bytes in network order.
        /// </summary>
        public void SetValue(NpsRadiusAttributeType type, int value)
        {
            SetValue(type, new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        public void SetValue(NpsRadiusAttributeType type, string value)
        {
            SetValue(type, value == null ? null : Encoding.UTF8.GetBytes(value));
        }

        public void SetValue(NpsRadiusAttributeType type, byte[] value)
        {
            Attributes.RemoveAll(a => a.AttributeType == type);
            Attributes.Add(new NpsRadiusAttribute { AttributeType = type, ByteValue = value });
        }

        public override string ToString()
        {
            return string.Join(",", Attributes.Select(a => a.AttributeType + (a.ByteValue == null ? " removed" : "")));
        }
    }

    /// <summary>
    /// One RADIUS attribute. A VendorSpecific attribute's value is the vendor id (4 bytes, network
    /// order), the vendor's type, the vendor length and the vendor data.
    /// </summary>
    [ProtoContract]
    public class NpsRadiusAttribute
    {
        [ProtoMember(1)] public NpsRadiusAttributeType AttributeType { get; set; }
        [ProtoMember(2)] public byte[] ByteValue { get; set; }

        public int VendorId
        {
            get { return ByteValue.Length < 6 ? 0 : ByteValue[0] << 24 | ByteValue[1] << 16 | ByteValue[2] << 8 | ByteValue[3]; }
        }

        public byte VendorAttributeType
        {
            get { return ByteValue.Length < 6 ? (byte)0 : ByteValue[4]; }
        }

        public ArraySegment<byte> VendorAttributeData
        {
            get { return new ArraySegment<byte>(ByteValue, Math.Min(6, ByteValue.Length), Math.Max(0, ByteValue.Length - 6)); }
        }
    }

    /// <summary>
    /// A vendor's attribute type (a VendorSpecific sub-attribute).
    /// </summary>
    public class VendorSpecificAttributeType
    {
        public VendorSpecificAttributeType(int vendorId, byte vendorType, string name)
        {
            VendorId = vendorId;
            VendorType = vendorType;
            Name = name;
        }

        public int VendorId { get; }
        public byte VendorType { get; }
        public string Name { get; }
    }

    /// <summary>
    /// NPS's RADIUS_ATTRIBUTE_TYPE values (authif.h).
    /// </summary>
    public enum NpsRadiusAttributeType
    {
        UserName = 1,
        UserPassword = 2,
        ReplyMessage = 18,
        State = 24,
        VendorSpecific = 26,
        /// <summary>ratSrcIPAddress: the address the request came from.</summary>
        ClientIPAddress = 265,
        RejectReasonCode = 274,
    }

    /// <summary>
    /// NPS's RADIUS_CODE values (authif.h); Unknown leaves the decision to the rest of the chain.
    /// </summary>
    public enum NpsRadiusCode
    {
        Unknown = 0,
        AccessRequest = 1,
        AccessAccept = 2,
        AccessReject = 3,
        AccessChallenge = 11,
        DiscardPacket = 256,
    }

    /// <summary>
    /// NPS's RADIUS_EXTENSION_POINT values: Request is repAuthentication, AuthRequest
    /// repAuthorization.
    /// </summary>
    public enum NpsRadiusExtensionPoint
    {
        Request = 0,
        AuthRequest = 1,
    }

    /// <summary>
    /// NPS reason codes: 21 is "an NPS extension DLL rejected the connection request".
    /// </summary>
    public enum NpsRadiusRejectionResponseCode
    {
        ExtensionPolicy = 21,
    }
}
