/*
 * Parses the range text once into two 16-byte bounds, first and last. An address is tested by
 * mapping it to 16 bytes and comparing it with both bounds in byte order. ParseList builds one
 * range per list entry, and ToString gives back the trimmed text. Malformed text throws from
 * IPAddress.Parse or int.Parse, so one bad entry makes the whole ParseList call fail.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Melvator.DrasaVio.Util
{
    /// <summary>
    /// An inclusive range of addresses: "a.b.c.d", "a.b.c.d/bits" or "first-last" (IPv4 or IPv6).
    /// IPv4 addresses are compared in their IPv6-mapped form, so either family matches the other.
    /// </summary>
    public class IPAddressRange
    {
        private readonly byte[] first;
        private readonly byte[] last;
        private readonly string text;

        public IPAddressRange(string text)
        {
            this.text = text.Trim();
            int slash = this.text.IndexOf('/');
            int dash = this.text.IndexOf('-');
            // The slash is checked first, so text that holds both '/' and '-' is read as a prefix.
            if (slash >= 0)
            {
                IPAddress address = IPAddress.Parse(this.text.Substring(0, slash));
                int bits = int.Parse(this.text.Substring(slash + 1));
                if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    bits += 96;
                }
                first = address.MapToIPv6().GetAddressBytes();
                last = (byte[])first.Clone();
                for (int i = 0; i < 16; i++)
                {
                    int keep = Math.Max(0, Math.Min(8, bits - i * 8));
                    // With keep 0, all the ones shift out and the byte cast leaves mask 0, which
                    // clears the byte in first and fills it in last.
                    byte mask = (byte)(0xFF << (8 - keep));
                    first[i] &= mask;
                    last[i] |= (byte)~mask;
                }
            }
            else if (dash >= 0)
            {
                first = IPAddress.Parse(this.text.Substring(0, dash).Trim()).MapToIPv6().GetAddressBytes();
                last = IPAddress.Parse(this.text.Substring(dash + 1).Trim()).MapToIPv6().GetAddressBytes();
            }
            else
            {
                first = IPAddress.Parse(this.text).MapToIPv6().GetAddressBytes();
                last = first;
            }
        }

        /// <summary>
        /// Parses a list of ranges separated by ';', ',' or white space.
        /// </summary>
        public static List<IPAddressRange> ParseList(string list)
        {
            var ranges = new List<IPAddressRange>();
            // Spaces also split entries, so a first-last range inside a list must have no spaces
            // around its dash.
            foreach (string part in list.Split(new[] { ';', ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ranges.Add(new IPAddressRange(part));
            }
            return ranges;
        }

        public bool IsInRange(IPAddress address)
        {
            byte[] candidate = address.MapToIPv6().GetAddressBytes();
            return Compare(first, candidate) <= 0 && Compare(candidate, last) <= 0;
        }

        private static int Compare(byte[] a, byte[] b)
        {
            // Both arrays are 16 bytes, since both come from MapToIPv6, and byte-by-byte order of
            // these big-endian bytes is numeric order.
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            }
            return 0;
        }

        public override string ToString()
        {
            return text;
        }
    }
}
