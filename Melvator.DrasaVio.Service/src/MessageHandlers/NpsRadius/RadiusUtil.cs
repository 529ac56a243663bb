/*
 * Looks up attributes in a list of RADIUS attributes and returns their values, either as UTF-8
 * text or as raw bytes. Matches are found through predicates built by OfType or OfVendorType, and
 * the first match wins. When nothing matches, the lookups return null, or -1 for the index search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melvator.DrasaVio.Protocol;

namespace Melvator.DrasaVio.Service.MessageHandlers.NpsRadius
{
	public static class RadiusUtil
	{
		public static string GetTextAttribute(List<NpsRadiusAttribute> packet, NpsRadiusAttributeType type, string defaultValue)
		{
			string result = RadiusUtil.GetTextAttribute(packet, type);
			if (result == null)
			{
				// Applies only when the attribute is absent; an attribute that is present but
				// empty still yields an empty string.
				result = defaultValue;
			}
			return result;
		}

		public static string GetTextAttribute(List<NpsRadiusAttribute> packet, NpsRadiusAttributeType type)
		{
			NpsRadiusAttribute attribute = RadiusUtil.FindAttribute(packet, type);
			if (attribute == null)
			{
				return null;
			}
			return Encoding.UTF8.GetString(attribute.ByteValue);
		}

		public static byte[] GetDataAttribute(List<NpsRadiusAttribute> packet, NpsRadiusAttributeType type)
		{
			NpsRadiusAttribute attribute = RadiusUtil.FindAttribute(packet, type);
			if (attribute == null)
			{
				return null;
			}
			return attribute.ByteValue;
		}

		public static ArraySegment<byte>? GetVendorDataAttribute(List<NpsRadiusAttribute> packet, int vendorId, byte vendorAttributeType)
		{
			NpsRadiusAttribute attribute = RadiusUtil.FindVendorAttribute(packet, vendorId, vendorAttributeType);
			if (attribute == null)
			{
				return null;
			}
			// The result wraps VendorAttributeData in a nullable, so that null can mean the vendor
			// attribute is missing.
			return new ArraySegment<byte>?(attribute.VendorAttributeData);
		}

		public static NpsRadiusAttribute FindAttribute(List<NpsRadiusAttribute> attributes, NpsRadiusAttributeType type)
		{
			// List.Find gives the first attribute in list order, so later duplicates are ignored.
			return attributes.Find(RadiusUtil.OfType(type));
		}

		public static NpsRadiusAttribute FindVendorAttribute(List<NpsRadiusAttribute> attributes, int vendorId, byte vendorAttributeType)
		{
			return attributes.Find(RadiusUtil.OfVendorType(vendorId, vendorAttributeType));
		}

		public static int FindAttributeIndex(List<NpsRadiusAttribute> attributes, NpsRadiusAttributeType type)
		{
			return attributes.FindIndex(RadiusUtil.OfType(type));
		}

		private static Predicate<NpsRadiusAttribute> OfType(NpsRadiusAttributeType type)
		{
			return (NpsRadiusAttribute a) => a.AttributeType == type;
		}

		private static Predicate<NpsRadiusAttribute> OfVendorType(int vendorId, byte vendorAttributeType)
		{
			// A vendor match needs all three: a VendorSpecific attribute, the same vendor id and
			// the same vendor subtype.
			return (NpsRadiusAttribute a) => a.AttributeType == NpsRadiusAttributeType.VendorSpecific && a.VendorId == vendorId && a.VendorAttributeType == vendorAttributeType;
		}
	}
}
