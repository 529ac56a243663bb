using System.Net;
using System.Net.NetworkInformation;

namespace Melvator.Util
{
    public static class NetUtil
    {
        /// <summary>
        /// This machine's fully qualified DNS name.
        /// </summary>
        public static string GetFQDN()
        {
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string host = Dns.GetHostName();
            if (string.IsNullOrEmpty(domain) || host.EndsWith("." + domain))
            {
                return host;
            }
            return host + "." + domain;
        }

        /// <summary>
        /// The address in IPv6 form (an IPv4 address as its IPv4-mapped IPv6 address).
        /// </summary>
        public static IPAddress To6(IPAddress address)
        {
            return address.MapToIPv6();
        }
    }
}
