/*
 * Abstract ISettings base that holds the IDataStore and declares every settings, matching and
 * name-normalization member for subclasses to implement.
 */
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Settings;
using static Melvator.Util.DomainConfigUtil;
using System.Net;

namespace Melvator.DrasaVio.Service.Settings
{
    public abstract class DataStoreCachingSettingsBase : ISettings
    {
        /// <summary>
        /// Set by the owner before any refresh; the caching subclass's LoadCache throws while it is
        /// null.
        /// </summary>
        public IDataStore DataStore { get; set; }

        protected DataStoreCachingSettingsBase()
        {

        }

        public abstract DomainInfo GetDomainInfo();
        public abstract string GetFqdnDomain(string netbiosDomain);
        public abstract string GetSecureString(string name);
        public abstract string GetSecureString(string name, string defaultValue);
        public abstract string GetString(string name);
        public abstract string GetString(string name, string defaultValue);
        public abstract bool MatchesIPAddressRangeList(string settingName, IPAddress candidate);
        public abstract bool MatchesRegexSetting(string settingName, string testString);
        public abstract void NormalizeDomain(string domain, out string nbDomain, out string fqdnDomain);
        public abstract void NormalizeUsername(string domain, string username, out string nbDomain, out string nbUsername, out string upn, out string fqdnDomain);
    }
}
