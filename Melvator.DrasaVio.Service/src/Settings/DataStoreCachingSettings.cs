/*
 * Serves settings from a registry cache that LoadCache refreshes from the infrastructure service,
 * and maps user and domain names with the help of a memory cache. A caller takes the write lock
 * through AcquireWriteLock and calls LoadCache. LoadCache sends the stored revision hash and
 * number so the service can report that nothing changed; on a newer revision it rewrites every
 * value under the DSCache subkey, and the caller then calls ReleaseWriteLock. GetString and the
 * two Matches methods read those registry values, and the Matches methods keep parsed IP range
 * lists and regexes until the next LoadCache clears them. NormalizeUsername splits UPN and
 * domain-plus-user forms, checks the name cache, and on a miss asks the service and stores the
 * answer under each of its key forms.
 */
using Melvator.DrasaVio.CSALnetClient;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Settings;
using Melvator.DrasaVio.Util;
using Melvator.Util;
using static Melvator.Util.DomainConfigUtil;
using log4net;
using SharpMemoryCache;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.Caching;

namespace Melvator.DrasaVio.Service.Settings
{
    /// <summary>
    /// Registry-backed settings source used from many threads: settingsLock guards the setting
    /// caches and the refresh, and domainLock guards reads and writes of the name cache.
    /// </summary>
    public class DataStoreCachingSettings : DataStoreCachingSettingsBase, ICacheCoordinated, IDisposable
    {
        /// <summary>
        /// Subkey under the settings key that holds one registry value per setting; LoadCache also
        /// reads the stored revision hash and number from it.
        /// </summary>
        public const string CACHE_SUBKEY = "DSCache";
        /// <summary>
        /// Value names read before each refresh; the hash is sent trimmed to 10 characters, and a
        /// nonzero number is sent as the revision to compare.
        /// </summary>
        public const string REVISION_HASH = "RevisionHash";
        public const string REVISION_NUMBER = "RevisionNumber";
        /// <summary>
        /// NoRecursion: Locker takes nothing more for a lock the thread already holds, and gives
        /// a held read lock up for the write lock.
        /// </summary>
        readonly ReaderWriterLockSlim settingsLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Guards nameLookupCache on its own, so cache reads and writes do not contend with
        /// settingsLock.
        /// </summary>
        readonly ReaderWriterLockSlim domainLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// True while LoadCache runs; a call in that window returns at once.
        /// </summary>
        bool operationPending = false;
        /// <summary>
        /// Set true only by a LoadCache run that got a current or newer revision; GetString reads
        /// the registry either way and only logs when it is false.
        /// </summary>
        bool isCacheLoaded = false;

        IInfrastructureClient csalNetClient;

        DomainInfo di;
        /// <summary>
        /// Parsed forms of settings, filled on first use by the Matches methods and emptied at the
        /// start of each LoadCache so they follow the refreshed registry values.
        /// </summary>
        Dictionary<string, List<IPAddressRange>> ipRangeLists;
        Dictionary<string, Regex> regexSettings;
        TrimmingMemoryCache nameLookupCache;
        CacheItemPolicy cacheExpire;

        /// <summary>
        /// One-shot timer, set when the service answers with error code 1311.
        /// </summary>
        Timer earlyCallbackTimer;

        /// <summary>
        /// Name forms of one account; NameCacheSet stores the same instance under each form it has.
        /// </summary>
        public class NameEntry
        {
            public string domain;
            public string fqdn;
            public string username;
            public string upn;
        }
        enum FindNameBy
        {
            UPN,
            DU
        }
        static readonly ILog log = LogManager.GetLogger(typeof(DataStoreCachingSettings));

        /// <summary>
        /// The name cache is limited to 100 MB and polls its memory use every 30 seconds; the
        /// policy is sliding, so each read restarts an entry's lifetime.
        /// </summary>
        public DataStoreCachingSettings()
        {
            csalNetClient = new DrasaVio.CSALnetClient.Client();

            ipRangeLists = new Dictionary<string, List<IPAddressRange>>();
            regexSettings = new Dictionary<string, Regex>();
            NameValueCollection props = new NameValueCollection(3);
            props.Add("CacheMemoryLimitMegabytes", "100");
            props.Add("PollingInterval", "00:00:30");
            nameLookupCache = new TrimmingMemoryCache("NameLookupCache", props);
            cacheExpire = new CacheItemPolicy();
            cacheExpire.SlidingExpiration = new TimeSpan(0, 5, 0); // 5 minutes
        }
        /// <summary>
        /// Finalizer path; Dispose runs the same Close and suppresses this, so the finalizer does
        /// not repeat it.
        /// </summary>
        ~DataStoreCachingSettings()
        {
            this.Close();
        }
        public virtual void Dispose()
        {
            log.Debug("Dispose");
            this.Close();
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Runs under the settings write lock; the client is nulled after disposal, so a second
        /// Close skips it.
        /// </summary>
        void Close()
        {
            using (var wl = Locker.WriteLock(settingsLock))
            {
                nameLookupCache.Dispose();

                if (csalNetClient != null)
                {
                    csalNetClient.Dispose();
                    csalNetClient = null;
                }
            }
        }
        /// <summary>
        /// First step of a refresh: the calling thread must hold this lock when it calls LoadCache,
        /// and then calls ReleaseWriteLock.
        /// </summary>
        public void AcquireWriteLock()
        {
            log.Debug("AcquireWriteLock");
            settingsLock.EnterWriteLock();
        }
        /// <summary>
        /// Disposes the one-shot timer, then asks GlobalSettings for a reload.
        /// </summary>
        void EarlyCallback(object state)
        {
            earlyCallbackTimer.Dispose();
            GlobalSettings.SignalReload();
        }
        /// <summary>
        /// Preconditions: the calling thread holds the write lock and DataStore is set, else
        /// InvalidOperationException is thrown. Only a current or newer revision sets
        /// isCacheLoaded; an error reply, an empty reply or an exception from the request leaves it
        /// false.
        /// </summary>
        public void LoadCache()
        {
            log.Debug("LoadCache");
            if (!settingsLock.IsWriteLockHeld)
                throw new InvalidOperationException("Write lock is not held");
            if (this.DataStore == null)
                throw new InvalidOperationException("No data store set.");
            if (operationPending)
                return;

            operationPending = true;
            // Parsed settings are dropped before the request, so even after a failed refresh the
            // Matches methods reparse from the registry.
            ipRangeLists.Clear();
            regexSettings.Clear();
            try
            {
                // Domain info is refreshed on every run, even when the settings request later
                // fails.
                di = DomainConfigUtil.GetDomainInfo();

                var ar = new DrasaVioSettingsRequest();
                ar.AllSettings = true;

                var savedRevisionHashCS = RegistryUtilities.GetRegistrySetting(
                  "Software\\Melvator Software\\DrasaVio\\Settings",
                  CACHE_SUBKEY,
                  REVISION_HASH,
                  "");
                if (!String.IsNullOrEmpty(savedRevisionHashCS))
                {
                    // Example: a stored hash "0123456789abcdef" is sent as "0123456789"; a hash of
                    // 10 characters or fewer is sent whole.
                    ar.IfNotHash = savedRevisionHashCS.Length > 10 ? savedRevisionHashCS.Substring(0, 10) : savedRevisionHashCS;
                }

                // The default "0" means no revision number is sent; a stored value that is not a
                // valid unsigned integer makes uint.Parse throw out of LoadCache, and the finally
                // still resets operationPending.
                var savedRevisionNumber = uint.Parse(RegistryUtilities.GetRegistrySetting(
                    "Software\\Melvator Software\\DrasaVio\\Settings",
                    CACHE_SUBKEY,
                    REVISION_NUMBER,
                    "0"));
                if (savedRevisionNumber != 0)
                {
                    ar.IfNotRevision = savedRevisionNumber;
                }

                ar.SupportGZ = true;

                var rs = new DrasaVioInfrastructureRequest();
                rs.SettingsRequestMessage = ar;

                try
                {
                    var response = csalNetClient.ProcessRequest(rs);

                    var cr = response.SettingsResponseMessage;
                    var er = response.ErrorMessage;
                    if (cr != null)
                    {
                        switch (cr.Status)
                        {
                            case DrasaVioSettingsResponseStatus.ClientRevisionOutOfDate:
                                // The whole subkey is cleared before the new values are written,
                                // so settings absent from the response are removed locally.
                                RegistryUtilities.ClearSubKey("Software\\Melvator Software\\DrasaVio\\Settings",
                                  CACHE_SUBKEY,
                                  null);
                                // Unpack handles both the gzip-compressed and the plain form of
                                // the reply.
                                var settings = Unpack(cr);
                                log.DebugFormat("Have {0} settings returned in the blob", settings.Count);
                                foreach (var s in settings)
                                {
                                    RegistryUtilities.SetRegistrySetting("Software\\Melvator Software\\DrasaVio\\Settings",
                                      CACHE_SUBKEY, s.SettingName, s.SettingValue);
                                }
                                break;
                            // Nothing changes in the registry, and the cache counts as loaded.
                            case DrasaVioSettingsResponseStatus.ClientRevisionCurrent:
                                log.DebugFormat("Our revision {0} is current", savedRevisionNumber);
                                break;
                            default:
                                log.DebugFormat("GetSettingsBlob failed, SettingsStatus {0}", cr.Status);
                                isCacheLoaded = false;
                                return;
                        }
                    }
                    else if (er != null)
                    {
                        log.DebugFormat("GetSettingsBlob failed, Error {0} {1}", er.Code, er.Message);
                        isCacheLoaded = false;
                        // Only this error code arms the one-shot timer, which triggers a settings
                        // reload after 10 seconds; other errors just leave the cache unloaded.
                        if (er.Code == 1311)
                        {
                            earlyCallbackTimer = new Timer(new TimerCallback(EarlyCallback), null, 10000, Timeout.Infinite);
                        }
                        return;
                    }
                    else
                    {
                        log.DebugFormat("GetSettingsBlob failed, nothing in response");
                        isCacheLoaded = false;
                        return;
                    }
                }
                catch (LsaOperationException e)
                {
                    log.DebugFormat("GetSettingsBlob failed LSA operation, {0}", e.ToString());
                    isCacheLoaded = false;
                    return;
                }
                catch (Exception e)
                {
                    log.DebugFormat("GetSettingsBlob failed, {0}", e.ToString());
                    isCacheLoaded = false;
                    return;
                }

                // Reached only by the out-of-date and current cases.
                isCacheLoaded = true;
            }
            finally
            {
                operationPending = false;
            }
        }
         public void ReleaseWriteLock()
         {
             log.Debug("ReleaseWriteLock");
            // Exits only when the calling thread holds the write lock, so a call without a
            // matching AcquireWriteLock does nothing.
            if (settingsLock.IsWriteLockHeld)
                settingsLock.ExitWriteLock();
         }
        /// <summary>
        /// Reads the named value from the DSCache subkey even when no load has succeeded, returning
        /// whatever an earlier run left; a missing value throws KeyNotFoundException.
        /// </summary>
        public override string GetString(string name)
        {
            log.DebugFormat("GetString {0}", name);
            using (var rl = Locker.ReadLock(settingsLock))
            {
                /* If the cache is not loaded, just return what is there  */
                if (!isCacheLoaded)
                {
                    log.Debug("Cache has not been loaded from the partition yet, returning answer from stale DSCache");
                }
                var result = RegistryUtilities.GetRegistrySetting("Software\\Melvator Software\\DrasaVio\\Settings",
                  CACHE_SUBKEY,
                  name,
                  null);
                if (result == null)
                {
                    throw new KeyNotFoundException();
                }
                else
                {
                    log.DebugFormat("result: {0}", result);
                    return result;
                }
            }
        }
        /// <summary>
        /// Only KeyNotFoundException maps to defaultValue; any other exception reaches the caller.
        /// </summary>
        public override string GetString(string name, string defaultValue)
        {
            try
            {
                return this.GetString(name);
            }
            catch (KeyNotFoundException)
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// Secure strings are not served by this class; every call throws NotSupportedException.
        /// </summary>
        public override string GetSecureString(string name)
        {
            log.DebugFormat("GetSecureString {0}", name);
            throw new NotSupportedException();
        }
        /// <summary>
        /// The NotSupportedException from the one-argument overload is not caught here, so
        /// defaultValue is never returned.
        /// </summary>
        public override string GetSecureString(string name, string defaultValue)
        {
            try
            {
                return this.GetSecureString(name);
            }
            catch (KeyNotFoundException)
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// Takes only the FQDN output of NormalizeDomain, so here it throws just as NormalizeDomain
        /// does.
        /// </summary>
        public override string GetFqdnDomain(string netbiosDomain)
        {
            string nbDomain;
            string fqdnDomain;
            this.NormalizeDomain(netbiosDomain, out nbDomain, out fqdnDomain);
            return fqdnDomain;
        }
        /// <summary>
        /// Always throws NotSupportedException in this class; NormalizeUsername catches it and
        /// keeps the names it started with.
        /// </summary>
        public override void NormalizeDomain(string domain, out string nbDomain, out string fqdnDomain)
        {
            log.DebugFormat("NormalizeDomain for {0}", domain);
            log.DebugFormat("This machine is not a DC, skipping FQDN mapping");
            throw new NotSupportedException();
        }
        /// <summary>
        /// Returns the DomainInfo fetched by the most recent LoadCache, or null before any run.
        /// </summary>
        public override DomainInfo GetDomainInfo()
        {
            return di;
        }
        /// <summary>
        /// Parses a setting on first use and keeps the list until the next LoadCache; a missing or
        /// empty setting gives false and is not cached, so it is read again on the next call.
        /// </summary>
        public override bool MatchesIPAddressRangeList(string settingName, IPAddress candidate)
        {
            log.Debug("MatchesIPAddressRangeList");
            // Read lock first; Locker gives it up for the write lock taken below under it.
            using (var rl = Locker.ReadLock(settingsLock))
            {
                /* First check to see if we already cached this setting */
                if (ipRangeLists.ContainsKey(settingName))
                    return IPMatchLoop(ipRangeLists[settingName], candidate);
                /* Otherwise, grab it and insert it into the dictionary. */
                var ipRangeListSetting = GetString(settingName, "");
                if (ipRangeListSetting != null && ipRangeListSetting.Length > 0)
                {
                    var parsedList = IPAddressRange.ParseList(ipRangeListSetting);
                    using (var wl = Locker.WriteLock(settingsLock))
                    {
                        ipRangeLists[settingName] = parsedList;
                    }
                    return IPMatchLoop(parsedList, candidate);
                }
            }
            return false;
        }
        /// <summary>
        /// Returns true at the first range containing candidate; an empty list gives false.
        /// </summary>
        bool IPMatchLoop(List<IPAddressRange> lr, IPAddress candidate)
        {
            foreach (var range in lr)
            {
                log.DebugFormat("Test range {0} for {1}", range.ToString(), candidate.ToString());
                if (range.IsInRange(candidate))
                {
                    log.Debug("True");
                    return true;
                }
                log.Debug("False");
            }
            return false;
        }
        /// <summary>
        /// Same caching as the IP list lookup: the pattern is compiled case-insensitively on first
        /// use, and a missing or empty setting gives false without being cached.
        /// </summary>
        public override bool MatchesRegexSetting(string settingName, string testString)
        {
            log.Debug("MatchesRegexSetting");
            using (var rl = Locker.ReadLock(settingsLock))
            {
                /* First check to see if we already cached this setting */
                if (regexSettings.ContainsKey(settingName))
                    return regexSettings[settingName].IsMatch(testString);
                /* Otherwise, grab it and insert it into the dictionary. */
                var regexString = GetString(settingName, "");
                // GetString with default "" gives String.Empty for a missing setting, so missing
                // and empty settings both stop here.
                if (regexString == String.Empty) return false;
                var regex = new Regex(regexString, RegexOptions.IgnoreCase);
                using (var wl = Locker.WriteLock(settingsLock))
                {
                    regexSettings[settingName] = regex;
                }
                return regex.IsMatch(testString);
            }
        }
        /// <summary>
        /// Asks the service about one account; NormalizeUsername passes an empty domain with a UPN,
        /// and the given domain with a plain user name. Returns null on an error reply, an empty
        /// reply or any exception, each logged at debug level.
        /// </summary>
        DrasaVioNLCacheLookupResponse LookupUserInCache(string domain, string username)
        {
            var request = new DrasaVioNLCacheLookupRequest();
            request.DomainOrEmpty = domain;
            request.UsernameOrUPN = username;
            var rs = new DrasaVioInfrastructureRequest();
            rs.NLCacheLookupRequest = request;
            try
            {
                var response = csalNetClient.ProcessRequest(rs);

                var cr = response.NLCacheLookupResponse;
                var er = response.ErrorMessage;
                if (cr != null)
                {
                    return cr;
                }
                else if (er != null)
                {
                    log.DebugFormat("NLCacheLookupRequest failed, Error {0} {1}", er.Code, er.Message);
                }
            }
            catch (LsaOperationException e)
            {
                log.DebugFormat("NLCacheLookupRequest failed LSA operation, {0}", e.ToString());
            }
            catch (Exception e)
            {
                log.DebugFormat("NLCacheLookupRequest failed, {0}", e.ToString());
            }
            return null;
        }
        /// <summary>
        /// The key is lowercased before lookup to match NameCacheSet; the result is null on a miss
        /// or an expired entry.
        /// </summary>
        NameEntry NameCacheGet(string name)
        {
            var fname = name.ToLowerInvariant();
            log.DebugFormat("NameCacheGet: {0}", fname);
            using (var rl = Locker.ReadLock(domainLock))
            {
                return (NameEntry)nameLookupCache.Get(fname);
            }
        }
        void NameCacheSet(NameEntry entry)
        {
            log.DebugFormat("NameCacheSet: {0}({3})\\{1} and {2}", entry.domain?.ToLowerInvariant(), entry.username?.ToLowerInvariant(), entry.upn?.ToLowerInvariant(), entry.fqdn?.ToLowerInvariant());
            using (var wl = Locker.WriteLock(domainLock))
            {
                if (entry.domain != null && entry.username != null)
                {
                    nameLookupCache.Set(String.Format("{0}\\{1}", entry.domain.ToLowerInvariant(), entry.username.ToLowerInvariant()),
                      entry, cacheExpire);
                }
                if (entry.fqdn != null && entry.username != null && entry.fqdn != entry.domain)
                {
                    nameLookupCache.Set(String.Format("{0}\\{1}", entry.fqdn.ToLowerInvariant(), entry.username.ToLowerInvariant()),
                      entry, cacheExpire);
                }
                if (entry.upn != null)
                {
                    nameLookupCache.Set(String.Format("{0}", entry.upn.ToLowerInvariant()),
                      entry, cacheExpire);
                }
            }
        }
        /// <summary>
        /// The result is built in three steps: strip OTP data from the username, split the UPN or
        /// domain-plus-user form, then, when UPN support is on, replace parts from the name cache
        /// or a service lookup. When both the cache and the lookup miss, the outputs from the first
        /// two steps stand.
        /// </summary>
        public override void NormalizeUsername(string domain, string username, out string nbDomain, out string nbUsername, out string upn, out string fqdnDomain)
        {
               try
               {
                   AuthUtil.ParsedOTPData p;
                   // When the username carries OTP data, the parsed username replaces it; any
                   // exception leaves the username as given.
                   if (AuthUtil.TryParseOTPAndCredentials(this, username, null, out p))
                   {
                       username = p.username;
                   }
               }
               catch (Exception)
               {
               }
            // Only the exact string "true" enables UPN handling, and a missing setting counts as
            // "true"; a value such as "True" turns it off.
            var useUPN = (GetString("UPNSupport", "true") == "true");
            nbDomain = domain;
            fqdnDomain = null;
            nbUsername = username;
            String fqdn = domain, guessNB = domain;
            // Because NormalizeDomain as implemented here always throws, guessNB and fqdn both
            // keep the given domain, and fqdnDomain stays null at this point.
            if (domain != null && domain != String.Empty)
            {
                try
                {
                    NormalizeDomain(domain, out guessNB, out fqdn);
                    nbDomain = guessNB;
                    fqdnDomain = fqdn;
                }
                catch (Exception e)
                {
                    log.DebugFormat("Cannot normalize domain {0}, {1}", domain, e.ToString());
                    // Just pass on the original domain name; downstream hints will still get applied
                }
            }
            if (username.Contains("@") & useUPN)
            {
                /*
                Scenario 1: The user has a UPN and expects NT to figure it out
                Logon string: user@some.subdomain.corp.some.example.com
                    domain string: null or empty
                Scenario 2: The user has a UPN and the client software found a DNS domain by heuristic
                Logon string: user@some.subdomain.corp.some.example.com
                    domain string: corp (NB) (or perhaps some.subdomain.corp.some.example.com?)
                */
                upn = username;
                var advertisedParts = username.Split(new char[] { '@' });
                nbUsername = advertisedParts[0];
                try
                {
                    NormalizeDomain(advertisedParts[1], out guessNB, out fqdn);
                    nbDomain = guessNB;
                    fqdnDomain = fqdn;
                }
                catch (Exception e)
                {
                    log.DebugFormat("Cannot normalize domain {0}, {1}", advertisedParts[1], e.ToString());
                    // Just pass on the original domain name; downstream hints will still get applied
                }
            }
            else
            {
                /*
                Scenario 3: The user has a UPN but the client software found a DNS domain by heuristic
                Logon string: someuser
                    domain string: some.subdomain.corp.some.example.com
                Scenario 4: No UPN, just DU (generic client software, also what we do when sending the logon back out to NT)
                Logon string: someuser
                    domain string: CORP
                */
                upn = username + "@" + fqdn;
            }

            NameEntry entry = null;
            if (useUPN)
            {
                // Try to fetch UPN from cache
                if (username.Contains("@") & useUPN)
                {
                    // Scenario 1: User to UPN
                    upn = username;
                    entry = NameCacheGet(upn);
                    if (entry != null)
                    {
                        // A hit on the UPN key supplies the user and domain but leaves fqdnDomain
                        // as computed above.
                        nbUsername = entry.username;
                        nbDomain = entry.domain;
                    }
                    else
                    {
                        var lr = LookupUserInCache("", username);
                        if (lr != null && lr.Status == DrasaVioLookupStatus.Lookup_OK)
                        {
                            nbUsername = lr.Username;
                            nbDomain = lr.Domain;
                            fqdnDomain = lr.FQDNDomain;
                            NameCacheSet(new NameEntry()
                            {
                                domain = nbDomain,
                                fqdn = fqdnDomain,
                                username = nbUsername,
                                upn = upn
                            });
                        }
                    }
                }
                else
                {
                    // Scenario 2: DU to UPN
                    nbDomain = guessNB;
                    nbUsername = username;
                    entry = NameCacheGet(guessNB + @"\" + username);
                    if (entry != null)
                    {
                        upn = entry.upn;
                        nbDomain = entry.domain;
                        fqdnDomain = entry.fqdn;
                    }
                    else
                    {
                        var lr = LookupUserInCache(domain, username);
                        if (lr != null && lr.Status == DrasaVioLookupStatus.Lookup_OK)
                        {
                            // Values from the service are stored with the UPN and FQDN lowercased
                            // and the NetBIOS domain uppercased.
                            upn = lr.UPN.ToLowerInvariant();
                            nbDomain = lr.Domain.ToUpperInvariant();
                            fqdnDomain = lr.FQDNDomain.ToLowerInvariant();
                            NameCacheSet(new NameEntry()
                            {
                                domain = nbDomain,
                                fqdn = fqdnDomain,
                                username = nbUsername,
                                upn = upn
                            });
                        }
                    }
                }
            }
            log.DebugFormat("NormalizeUsername input: {0}\\{1} to nb: {2}\\{3}, upn: {4} from cache: {5}", domain, username,
              nbDomain, nbUsername, upn, (entry != null));
        }
        /// <summary>
        /// Returns the setting pairs. When the reply carries SettingPairsGZ, the gzip bytes are
        /// first expanded into a second protobuf DrasaVioSettingsResponse, and that response's
        /// SettingPairs list is returned.
        /// </summary>
        private List<DrasaVioSettingsResponse> Unpack(DrasaVioSettingsResponse response)
        {
            if (response.SettingPairsGZ != null)
            {
                using (var coreStream = new MemoryStream(response.SettingPairsGZ))
                using (var rawStream = new MemoryStream())
                using (var gzStream = new GZipStream(coreStream, CompressionMode.Decompress))
                {
                    gzStream.CopyTo(rawStream);
                    gzStream.Close();
                    // Rewinds the buffer so the deserializer reads from its start.
                    rawStream.Position = 0;
                    var container = ProtoBuf.Serializer.Deserialize<DrasaVioSettingsResponse>(rawStream);
                    return container.SettingPairs;
                }
            }
            return response.SettingPairs;
        }
    }
}
