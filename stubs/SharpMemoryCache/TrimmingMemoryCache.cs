// Stand-in for the SharpMemoryCache package (not served here): the name cache of the service's
// settings classes. The framework's MemoryCache already trims itself to the
// CacheMemoryLimitMegabytes / PollingInterval limits its configuration gives.
using System.Collections.Specialized;
using System.Runtime.Caching;

namespace SharpMemoryCache
{
    public class TrimmingMemoryCache : MemoryCache
    {
        public TrimmingMemoryCache(string name, NameValueCollection config)
            : base(name, config)
        {
        }
    }
}
