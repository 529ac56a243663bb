using System.Net;
using static Melvator.Util.DomainConfigUtil;

namespace Melvator.DrasaVio.Settings
{
    /// <summary>
    /// The service's settings and name normalisation. GetString(name) throws
    /// KeyNotFoundException when the setting is absent.
    /// </summary>
    public interface ISettings
    {
        DomainInfo GetDomainInfo();
        string GetFqdnDomain(string netbiosDomain);
        string GetSecureString(string name);
        string GetSecureString(string name, string defaultValue);
        string GetString(string name);
        string GetString(string name, string defaultValue);
        bool MatchesIPAddressRangeList(string settingName, IPAddress candidate);
        bool MatchesRegexSetting(string settingName, string testString);
        void NormalizeDomain(string domain, out string nbDomain, out string fqdnDomain);
        void NormalizeUsername(string domain, string username, out string nbDomain, out string nbUsername, out string upn, out string fqdnDomain);
    }

    /// <summary>
    /// A cache that the CacheCoordinator reloads under its own write lock.
    /// </summary>
    public interface ICacheCoordinated
    {
        void AcquireWriteLock();
        void LoadCache();
        void ReleaseWriteLock();
    }
}
