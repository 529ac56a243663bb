/*
 * Keeps a registry copy of a data store's plain and secure settings, answers setting reads from
 * that copy, keeps the data store's list of computer IP addresses current, and maps domain and
 * user names between NetBIOS, DNS, distinguished-name and UPN forms across trusted forests. A
 * caller must call AcquireWriteLock, then LoadCache, then ReleaseWriteLock. LoadCache refreshes
 * the registry subkeys when their revision markers differ from the data store, then starts a
 * background thread. That thread gathers SIDs from SDDL settings, expands them through Active
 * Directory to computers, resolves each computer in DNS and adds, updates or removes data store
 * entries. settingsLock guards the registry reads and the parsed IP-range and regex caches;
 * domainLock guards the domain maps and the five-minute name cache that NormalizeUsername fills
 * from global catalog searches.
 */
using Melvator.DrasaVio.Settings;
using log4net;
using SharpMemoryCache;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Melvator.Util;
using System.Collections.Specialized;
using System.Security.AccessControl;
using System.Security.Principal;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using DnsClient;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.Caching;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Melvator.DrasaVio.Util;
using Melvator.DrasaVio.AccessControl;
using Domain = System.DirectoryServices.ActiveDirectory.Domain;
using RegistrySecurity = System.Security.AccessControl.RegistrySecurity;


namespace Melvator.DrasaVio.Service.Settings
{
  /// <summary>
  /// The constructor opens a CSAL client and a memory cache and reads domain information at once;
  /// Dispose or the finalizer release both under the settings write lock.
  /// </summary>
  public class DCDataStoreCachingSettings : DataStoreCachingSettingsBase, ICacheCoordinated, IDisposable
  {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DCDataStoreCachingSettings));

    /// <summary>
    /// LDAP attribute and object class names used to build search filters and read search results;
    /// COMPUTER and GROUP also serve as the switch labels when results are sorted by class.
    /// </summary>
    private const string SAM = "sAMAccountName";
    private const string UPN = "userPrincipalName";
    private const string DN = "distinguishedName";
    private const string DNSHOSTNAME = "dNSHostName";
    private const string OC = "objectClass";
    private const string OS = "objectSid";
    private const string COMPUTER = "computer";
    private const string GROUP = "group";
    /// <summary>
    /// objectClass is multi-valued, so a computer result can carry several classes before
    /// "computer"; this list names the two classes the search code picks out of those values.
    /// </summary>
    private static readonly string[] COMPUTER_OR_GROUP = new string[] { GROUP, COMPUTER };
    private const string SETTING_KEY = LanriTraCore.SETTINGS_REGISTRY_PATH;
    /// <summary>
    /// CACHE_SUBKEY holds plain settings with a REVISION_HASH marker, SECURE_CACHE_SUBKEY holds
    /// secure settings with a REVISION_NUMBER marker; both live under the settings registry path.
    /// </summary>
    public const string CACHE_SUBKEY = "DSCache";
    public const string SECURE_CACHE_SUBKEY = "DSCacheDC";
    public const string REVISION_HASH = "RevisionHash";
    public const string REVISION_NUMBER = "RevisionNumber";

    /// <summary>
    /// The world SID is skipped in GetDNOrNullForSid, so no LDAP bind is attempted for it when it
    /// appears in an SDDL setting.
    /// </summary>
    static SecurityIdentifier _everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

    /// <summary>
    /// SIDs from the allow ACEs and the deny ACEs of one SDDL string; ACEs of any other type are
    /// not kept.
    /// </summary>
    private class SDSids
    {
      public List<SecurityIdentifier> allow = new List<SecurityIdentifier>();
      public List<SecurityIdentifier> deny = new List<SecurityIdentifier>();
    }

    /// <summary>
    /// Prefix of a numbered series of setting names and the first index to try, e.g.
    /// "ReplayPermission_" with start 0 probes ReplayPermission_0, ReplayPermission_1 and so on.
    /// </summary>
    private struct NameAndStart
    {
       public string name;
       public int    start;
    }

    /// <summary>
    /// Single SDDL settings read once each; a setting that is absent is skipped.
    /// </summary>
    private readonly string[] SddlSettingNamesRoot = new string[] 
    { 
      "AllowOneFactorLogon", 
      "AllowPretend2FC", 
      "CanUseStickyOtp",
      "CanUseLdapOtp"
    };

    /// <summary>
    /// Probing stops at the first missing index, so a gap ends the series: with
    /// AllowOneFactorLogon_1 and _3 present but _2 absent, only _1 is read.
    /// </summary>
    private readonly NameAndStart[] SddlSettingsNamesList = new NameAndStart[] 
    { 
      new NameAndStart() { name = "AllowOneFactorLogon_",  start = 1 }, 
      new NameAndStart() { name = "LogonRestrictions_",    start = 1 }, 
      new NameAndStart() { name = "AllowPretend2FC_",      start = 1 }, 
      new NameAndStart() { name = "ReplayPermission_",     start = 0 }, 
      new NameAndStart() { name = "ReplayInitiator_",      start = 0 }
    };


    /// <summary>
    /// Guards the registry caches and the ipRangeLists and regexSettings dictionaries. Under
    /// NoRecursion, Locker gives a held read lock up for the write lock.
    /// </summary>
    private ReaderWriterLockSlim settingsLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
    /// <summary>
    /// Set for the length of LoadCache and cleared in its finally block; a LoadCache call that
    /// finds it set returns without doing anything.
    /// </summary>
    private bool                 operationPending;
    /// <summary>
    /// Non-null while the tracking thread runs; read and written only inside lock(this), and
    /// cleared by the thread itself on exit, so LoadCache never starts a second one alongside it.
    /// </summary>
    private Thread               computerNameTrackingThread;
    /// <summary>
    /// Becomes true once LoadCache has matched the plain subkey to the data store; reads made
    /// before that still come from the registry and are logged as stale.
    /// </summary>
    private bool                 isCacheLoaded;

    /// <summary>
    /// Domain name maps filled by CacheDomainInfo under the domainLock write lock; FQDN and DN keys
    /// and values are lowercase, NetBIOS names uppercase, so lookups must normalise case the same
    /// way.
    /// </summary>
    private Dictionary<string, string>          domainsNB2FQDN;
    private Dictionary<string, string>          domainsFQDN2NB;
    private Dictionary<string, string>          domainsDN2FQDN;
    private Dictionary<string, string>          domainsFQDN2DN;
    /// <summary>
    /// Domain SID to the domain's naming-context DN and to the name of the forest whose global
    /// catalog listed it.
    /// </summary>
    private Dictionary<SecurityIdentifier,string> domainsSid2DN;
    private Dictionary<SecurityIdentifier, string> domainsSid2Forest;
    private Dictionary<string, string>          domainsDN2NB;
    /// <summary>
    /// UPN suffix (lowercase) to forest name: enabled top-level names of a forest trust route to
    /// the trusted forest, excluded ones route back to the current forest.
    /// </summary>
    private Dictionary<string, string>          forestByUPNSuffix;
    /// <summary>
    /// Domain FQDN to the name of the forest it was found in; SearchByFQDN uses it to pick the
    /// forest to search.
    /// </summary>
    private Dictionary<string, string>          forestByDomainFQDN;
    /// <summary>
    /// Also serialises access to nameLookupCache through NameCacheGet and NameCacheSet.
    /// </summary>
    private ReaderWriterLockSlim domainLock   = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
    /// <summary>
    /// True only after CacheDomainInfo stored at least one NetBIOS mapping; while false, every
    /// NormalizeDomain and NormalizeUsername call retries the directory read.
    /// </summary>
    private bool                 domainsRead = false;

    /// <summary>
    /// Created in the constructor; Close disposes it and sets it to null so a second Close skips
    /// it.
    /// </summary>
    private CSALnetClient.IInfrastructureClient csalNetClient;

    /// <summary>
    /// Set by LoadCache and by CacheDomainInfo when its forest name is empty; GetDomainInfo returns
    /// it as it stands.
    /// </summary>
    private DomainConfigUtil.DomainInfo di;

    /// <summary>
    /// Parsed IP range lists by setting name, filled on first use by MatchesIPAddressRangeList and
    /// emptied by each LoadCache so a changed setting is parsed again.
    /// </summary>
    private Dictionary<string, List<IPAddressRange>> ipRangeLists;
    /// <summary>
    /// Compiled regexes by setting name, filled on first use by MatchesRegexSetting and emptied by
    /// each LoadCache.
    /// </summary>
    private Dictionary<string, Regex> regexSettings;

    private TrimmingMemoryCache nameLookupCache;

    private enum FindNameBy
    {
      UPN = 0,
      DU  = 1
    }

    /// <summary>
    /// One resolved identity; the same object is stored under each of its name forms so a lookup by
    /// any of them returns the full set of names.
    /// </summary>
    public class NameEntry
    {
      public string domain;
      public string fqdn;
      public string username;
      public string upn;
    }

    /// <summary>
    /// Sliding five-minute expiry: an entry read again within five minutes of its last use stays in
    /// the cache.
    /// </summary>
    CacheItemPolicy cacheExpire;

    /// <summary>
    /// CacheDomainInfo runs last because it writes the maps created above; its result is not
    /// checked, and a failure leaves domainsRead false so later name calls retry.
    /// </summary>
    public DCDataStoreCachingSettings ()
    {
      domainsNB2FQDN     = new Dictionary<string, string> ();
      domainsFQDN2NB     = new Dictionary<string, string> ();
      domainsDN2FQDN     = new Dictionary<string, string> ();
      domainsFQDN2DN     = new Dictionary<string, string> ();
      domainsSid2DN      = new Dictionary<SecurityIdentifier,string> ();
      domainsSid2Forest  = new Dictionary<SecurityIdentifier,string> ();
      domainsDN2NB       = new Dictionary<string, string> ();
      forestByUPNSuffix  = new Dictionary<string, string> ();
      forestByDomainFQDN = new Dictionary<string, string> ();

      csalNetClient = new CSALnetClient.Client ();

      ipRangeLists               = new Dictionary<string, List<IPAddressRange>> ();
      this.regexSettings         = new Dictionary<string, Regex>();

      // Passed to TrimmingMemoryCache in the keys MemoryCache configuration uses: a 100 MB memory
      // limit checked every 30 seconds.
      var cacheSettings = new NameValueCollection(3);
      cacheSettings.Add("CacheMemoryLimitMegabytes", "100");
      cacheSettings.Add("PollingInterval", "00:00:30");

      nameLookupCache            = new TrimmingMemoryCache("NameLookupCache", cacheSettings);
      cacheExpire                = new CacheItemPolicy ();
      cacheExpire.SlidingExpiration = new TimeSpan (0, 5, 0);

      this.CacheDomainInfo();
    }

    /// <summary>
    /// Runs Close only when Dispose was not called, since Dispose suppresses finalization.
    /// </summary>
    ~DCDataStoreCachingSettings ()
    {
      this.Close();
    }

    /// <summary>
    /// Virtual so a subclass can extend disposal; it still has to reach this method for Close to
    /// run.
    /// </summary>
    public virtual void Dispose ()
    {
      log.Debug("Dispose");
      this.Close();
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposal happens under the settings write lock, so it waits for threads holding settingsLock
    /// for reading to leave first.
    /// </summary>
    private void Close ()
    {
      using (Locker.WriteLock(this.settingsLock)) {
        nameLookupCache.Dispose();
        if (csalNetClient != null) {
          csalNetClient.Dispose();
          csalNetClient = null;
        }
      }
    }

    /// <summary>
    /// Leaves the write lock held on return; the caller runs LoadCache and then ReleaseWriteLock.
    /// With NoRecursion, a second call on the same thread while the lock is held throws
    /// LockRecursionException.
    /// </summary>
    public void AcquireWriteLock ()
    {
      log.Debug("AcquireWriteLock");
      this.settingsLock.EnterWriteLock();
    }


    /// <summary>
    /// Refreshes both registry subkeys from the data store, then starts computer name tracking; it
    /// requires the caller to hold the write lock and a data store to be set.
    /// </summary>
    public void LoadCache ()
    {
      log.Debug("LoadCache");

      if (!this.settingsLock.IsWriteLockHeld) {
        throw new InvalidOperationException("Write lock is not held");
      }

      if (this.DataStore == null) {
        throw new InvalidOperationException("No data store set.");
      }

      // A call made while another LoadCache is still running returns at once, leaving the first
      // call to finish the refresh.
      if (this.operationPending) {
        return;
      }

      this.operationPending = true;

      // Parsed ranges and regexes are dropped before the registry copy changes, so the next match
      // call parses the new setting values.
      this.ipRangeLists.Clear();
      this.regexSettings.Clear();

      try { 
        this.di = DomainConfigUtil.GetDomainInfo();

        long dataStoreRev = 0;
        // A missing or unparsable revision number leaves dataStoreRev at 0.
        Int64.TryParse(RegistryUtilities.GetRegistrySetting(SETTING_KEY, SECURE_CACHE_SUBKEY, REVISION_NUMBER, "0"), out dataStoreRev);

        long remoteRev = 0;

        remoteRev          = this.DataStore.GetSecureSettingsLocalCommitNumber ();
        
        // E.g. a stored number "5" against a remote 7 clears the secure subkey, copies each secure
        // setting and then writes "7"; equal numbers skip the copy. The number is written last,
        // after every setting has been copied.
        if (dataStoreRev != remoteRev) {
          // Cache subkey doesn't match data store rev number, clear it.
          RegistryUtilities.ClearSubKey(SETTING_KEY, SECURE_CACHE_SUBKEY, RegistryAccessControl.GetSecureRegistrySecurity ());
          foreach (string key in this.DataStore.ListSecureSettings()) {
            RegistryUtilities.SetRegistrySetting(SETTING_KEY, SECURE_CACHE_SUBKEY, key, this.DataStore.RetrieveSecureSetting(key).Value);
          }
          RegistryUtilities.SetRegistrySetting(SETTING_KEY, SECURE_CACHE_SUBKEY, REVISION_NUMBER, remoteRev.ToString());
        }

        // Let's look at it to see if it has changed since we last cached it.
        string haveSavedHash  = RegistryUtilities.GetRegistrySetting(SETTING_KEY, CACHE_SUBKEY, REVISION_HASH, "");
        string haveDataStoreHash = this.DataStore.GetSettingsRevisionHash ();

        if (haveSavedHash == haveDataStoreHash) {
          this.isCacheLoaded = true;
        } else {
          // Cache subkey doesn't match data store hash, clear it.
          RegistryUtilities.ClearSubKey(SETTING_KEY, CACHE_SUBKEY);
          foreach (string key in this.DataStore.ListSettings()) {
            RegistryUtilities.SetRegistrySetting(SETTING_KEY, CACHE_SUBKEY, key, this.DataStore.RetrieveSetting(key).Value);
          }
          RegistryUtilities.SetRegistrySetting(SETTING_KEY, CACHE_SUBKEY, REVISION_HASH, haveDataStoreHash);
          this.isCacheLoaded = true;
        }

        // lock(this) pairs with the tracking thread's own lock(this) when it clears the field, so
        // the check and the start cannot race the thread's exit. The early return still runs the
        // finally block below.
        lock (this) {
          if (this.computerNameTrackingThread != null) {
            log.Error("Symbolic names thread still running during LoadCache, skipping");
            return;
          }

          // The thread runs without this caller's write lock; its GetString calls take the read
          // lock and so wait until ReleaseWriteLock.
          this.computerNameTrackingThread = new Thread (this.UpdateComputerNameTracking);
          this.computerNameTrackingThread.Start();
        }
      } finally {
        this.operationPending = false;
      }
    }

    // TRACKING OF COMPUTER IP ADDRESSES

    private bool ShouldTrackComputerNames ()
    {
      // Only the RID role owner tracks computer names:

      using (Domain domain = Domain.GetComputerDomain()) {
        // Only the domain controller holding the RID master role continues, so a single controller
        // per domain writes computer entries; names are compared in lowercase.
        using (DomainController dc = DomainController.GetDomainController(new DirectoryContext(DirectoryContextType.DirectoryServer, NetUtil.GetFQDN()))) {

          if (dc.Name.ToLower() != domain.RidRoleOwner.Name.ToLower ()) {
            log.DebugFormat("Not RID role owner {0} != {1}", 
                            dc.Name.ToLower(),
                            domain.RidRoleOwner.Name.ToLower());
            
            return false;
          }

        }
      }

      // Read only on the RID owner. The comparison is case-sensitive, so a stored "True" disables
      // tracking just as "false" does.
      if (GetString("UseDNSForTracking", "true") != "true") {
        return false;
      }

      return true;
    }

    // Keeps the computer names up-to-date in the datastore
    private void UpdateComputerNameTracking (object state)
    {
      // Every exception ends the run and is logged; the finally block clears the thread field so a
      // later LoadCache can start tracking again.
      try {
        log.Debug("UpdateComputerNameTracking thread starting");

        if (!this.ShouldTrackComputerNames()) {
          log.Debug("...is disabled by setting");
          return;
        }

        // Retrieve all SIDs that might relate to computers
        ICollection<SecurityIdentifier> sids = GetSidsForComputerNamesLookup();
        // The SID set mixes users, groups and computers; GetTransitiveComputersForGroupSids keeps
        // only computers reachable from them.
        log.DebugFormat("{0} sids to begin", sids.Count);

        // Look up which computer AD objects are the transitive members of those groups
        IDictionary<string, string> ret = GetTransitiveComputersForGroupSids(sids);
        // Keys are lowercase sAMAccountNames without the trailing "$"; values are lowercase DNS
        // host names.
        log.DebugFormat("{0} computers found", ret.Count);

        // Perform DNS lookups
        var addressesDict = new Dictionary<string, HashSet<byte []>>();

        // The client queries the name servers configured on this machine.
        var dnsCli = new DnsClient.LookupClient(NameServer.ResolveNameServersNative().ToArray());

        foreach (var comp in ret.Keys) {
          try {
            // Address records are mapped to IPv6 so IPv4 and IPv6 answers share one 16-byte form;
            // an IPv4 answer becomes its IPv4-mapped IPv6 address. A failed lookup leaves the
            // computer out of addressesDict, so it is neither created nor updated below.
            addressesDict[comp] = dnsCli.Query(ret[comp], QueryType.ANY).Answers.AddressRecords().Select (r => r.Address.MapToIPv6().GetAddressBytes() ).ToHashSet();
          } catch (Exception ex) {
            log.DebugFormat("Looking up {0}({1}): {2}", comp, ret[comp], ex.ToString());
          }
        }

        // Update our (possibly stale) list of computers with the results.

        IEnumerable<string> lowerCaseComputers = base.DataStore.ListComputers().Select (s => s.ToLower());

        // E.g. stored {a, b} against found {b, c}: c is added, a is removed and b is updated. The
        // sets are lazy and are evaluated as each loop runs.
        IEnumerable<string> toAdd    = ret.Keys.Except (lowerCaseComputers);
        IEnumerable<string> toDelete = lowerCaseComputers.Except(ret.Keys);
        IEnumerable<string> toUpdate = ret.Keys.Except (toAdd).Except (toDelete);

        foreach (string todel in toDelete) {
          // A computer is removed when it is no longer found through any SDDL setting, whatever
          // its DNS state.
          base.DataStore.RemoveComputer(todel);
        }
        foreach (string toAddNow in toAdd) {
          // A new computer is created only if DNS returned at least one address.
          if (addressesDict.ContainsKey(toAddNow) && addressesDict[toAddNow].Count > 0) {
            var computer = new Melvator.DrasaVio.DataStore.DrasaVioComputer();
            computer.ComputerName = toAddNow;
            computer.IPAddresses  = addressesDict[toAddNow];
            base.DataStore.CreateComputer (computer);
          }
        }
        foreach (string toUpdateNow in toUpdate) {
          // An existing computer whose lookup failed or returned nothing keeps its stored
          // addresses.
          if (addressesDict.ContainsKey(toUpdateNow) && addressesDict[toUpdateNow].Count > 0) {
            var computer = base.DataStore.RetrieveComputer(toUpdateNow);

            // Stores only when the address set differs from the stored one, avoiding a data store
            // write for unchanged computers.
            if (!computer.IPAddresses.SetEquals(addressesDict[toUpdateNow])) {
              computer.IPAddresses  = addressesDict[toUpdateNow];
              base.DataStore.StoreComputer (computer);
            }
          }
        }

      } catch (Exception ex) {
        log.ErrorFormat("UpdateComputerNameTracking thread exception: {0}", ex.ToString());
      } finally {
        log.Debug("UpdateComputerNameTracking thread exiting");
        lock (this) {
          this.computerNameTrackingThread = null;
        }
      }
    }

    /// <summary>
    /// Allow and deny SIDs are merged alike, since either kind of ACE can name a computer or a
    /// group whose members matter; duplicates collapse in the set.
    /// </summary>
    private void AddSidsToHashSet (SDSids sids, ref HashSet<SecurityIdentifier> set)
    {
      foreach (SecurityIdentifier sid in sids.allow) {
        set.Add(sid);
      }
      foreach (SecurityIdentifier sid in sids.deny) {
        set.Add(sid);
      }
    }

    // Retrieve all SIDs that might refer to computers.
    // This includes the SIDs which can appear in the SDDL settings.
    private ICollection<SecurityIdentifier> GetSidsForComputerNamesLookup ()
    {
      // A HashSet so a SID used by several settings is looked up in the directory only once.
      HashSet<SecurityIdentifier> sids = new HashSet<SecurityIdentifier>();

      foreach (string setting_root in SddlSettingNamesRoot) {
        try {
          // GetString throws KeyNotFoundException for an absent setting, which is caught below; an
          // SDDL parse error is not caught and ends the whole tracking run.
          string sddl                   = this.GetString(setting_root);
          SDSids allowDenySids          = this.SDDLToSids(sddl);

          this.AddSidsToHashSet(allowDenySids, ref sids);
        } catch (KeyNotFoundException ) { }
      }
      
      foreach (NameAndStart setting_list in SddlSettingsNamesList) {
        int i = setting_list.start;
        bool found;
        do {
          // found is set right after the read succeeds, so the loop continues only while the next
          // numbered setting exists.
          found = false;
          try {
            string sddl                 = this.GetString(setting_list.name + i);
            found = true;
            SDSids allowDenySids        = this.SDDLToSids(sddl);

            this.AddSidsToHashSet(allowDenySids, ref sids);
          } catch (KeyNotFoundException ) { }
          i++;
        } while (found);
      }

      return sids;
    }

    /// <summary>
    /// Two overloads cover the unrelated PropertyCollection of a DirectoryEntry and
    /// ResultPropertyCollection of a SearchResult; each returns null for a null collection or an
    /// absent property.
    /// </summary>
    private PropertyValueCollection GetPropertyValueCollectionOrNull (PropertyCollection pc, string propertyName)
    {
      if (pc == null)
        return null;

      if (pc.Contains(propertyName)) {
        return pc[propertyName];
      }
      return null;
    }

    private ResultPropertyValueCollection GetPropertyValueCollectionOrNull (ResultPropertyCollection pc, string propertyName)
    {
      if (pc == null)
        return null;

      if (pc.Contains(propertyName)) {
        return pc[propertyName];
      }
      return null;
    }

    /// <summary>
    /// Only the first value is returned, converted with Convert.ToString; multi-valued attributes
    /// need GetMultiPropertyStringMatchOrNull instead.
    /// </summary>
    private string GetPropertyStringOrNull(PropertyCollection pc, string propertyName)
    {
      PropertyValueCollection results = this.GetPropertyValueCollectionOrNull (pc, propertyName);

      if (results != null && results.Count > 0) {
        return Convert.ToString(results[0]);
      }
      return null;
    }

    private string GetPropertyStringOrNull(ResultPropertyCollection pc, string propertyName)
    {
      ResultPropertyValueCollection results = this.GetPropertyValueCollectionOrNull (pc, propertyName);

      if (results != null && results.Count > 0) {
        return Convert.ToString(results[0]);
      }
      return null;
    }

    private string GetPropertyStringOrNull (SearchResult result, string name)
    {
      return this.GetPropertyStringOrNull (result.Properties, name);
    }

    // For properties whose value can take on multiple forms
    private string GetMultiPropertyStringMatchOrNull(PropertyCollection pc, string propertyName, string [] values)
    {
      PropertyValueCollection results = this.GetPropertyValueCollectionOrNull (pc, propertyName);

      if (results != null && results.Count > 0) {
        foreach (var res in results) {
          string resStr = Convert.ToString(res);

          if (values.Contains(resStr)) {
            return resStr;
          }
        }
      }
      return null;
    }

    private string GetMultiPropertyStringMatchOrNull(ResultPropertyCollection pc, string propertyName, string [] values)
    {
      ResultPropertyValueCollection results = this.GetPropertyValueCollectionOrNull (pc, propertyName);

      if (results != null && results.Count > 0) {
        foreach (var res in results) {
          string resStr = Convert.ToString(res);

          if (values.Contains(resStr)) {
            return resStr;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// The first value is cast to byte[], as objectSid is returned;
    /// GetTransitiveComputersForGroupSids uses it to read group SIDs.
    /// </summary>
    private byte[] GetPropertyBytesOrNull(ResultPropertyCollection pc, string propertyName)
    {
      ResultPropertyValueCollection results = this.GetPropertyValueCollectionOrNull (pc, propertyName);

      if (results != null && results.Count > 0) {
        return (byte [])results[0];
      }
      return null;
    }

 
    // Convert an SID to a DN by binding to the object on the given server
    private string GetDNOrNullForSid(string dc, SecurityIdentifier sid)
    {
      // Binds through the "<SID=...>" form on the given server; reading Name forces the bind, so a
      // SID with no object there throws DirectoryServicesCOMException, which yields null. Other
      // exception types reach the caller.
      if (sid.Equals(_everyone))
        return null;

      var dn = string.Format(@"LDAP://{0}/<SID={1}>", dc, sid.ToString());

      try {
        using (var result = new DirectoryEntry (dn)) {
          if (result.Name == null)
            return null;

          return this.GetPropertyStringOrNull(result.Properties, DN);
        }
      }
      catch (DirectoryServicesCOMException )
      {
        log.DebugFormat("Could not bind {0}", dn);
        return null;
      }
    }

    private IEnumerable<string> GetDNsForSids (IEnumerable<SecurityIdentifier> sids)
    {
      var fqdn = NetUtil.GetFQDN();
      // ToArray runs every bind now; without it, the later Count, Any, Take and Skip calls would
      // enumerate the Select again and repeat the binds.
      return sids.Select (sid => this.GetDNOrNullForSid(fqdn, sid)).Where (x => x != null).ToArray();
    }

    private SecurityIdentifier GetDomainSid (Domain d)
    {
      using (var dd = d.GetDirectoryEntry()) {
        // The objectSid of a domain's root entry is the domain SID used to tell own-domain groups
        // apart.
        return new SecurityIdentifier((byte[])dd.Properties[OS].Value, 0);
      }
    }

    // Searches our own domain for computers that are, or are transitive members of,
    // the objects with the given SIDs. Groups of our own domain found on the way are
    // collected, and computers whose primaryGroupID points to one of them are added too.
    private IDictionary<string, string> GetTransitiveComputersForGroupSids (IEnumerable<SecurityIdentifier> sids)
    {
      // SIDs that do not bind on this controller, and the world SID, are dropped here.
      IEnumerable<string> dns = this.GetDNsForSids(sids);
      log.DebugFormat("Translated into {0} DNs", dns.Count());

      Dictionary<string, string> res  = new Dictionary<string, string>();

      // Only groups of this domain are kept, because primaryGroupID holds just a relative ID that
      // the later search matches against computers of this domain.
      HashSet<SecurityIdentifier> gidSidsForComputers = new HashSet<SecurityIdentifier>();

      SecurityIdentifier myDomainSid;
      using (var myDomain = Domain.GetComputerDomain ()) {
        myDomainSid = this.GetDomainSid(myDomain);
      }

      using (var myDomainController = DomainController.GetDomainController(new DirectoryContext(DirectoryContextType.DirectoryServer, NetUtil.GetFQDN()))) {
        using (var searcher = myDomainController.GetDirectorySearcher ()) {
          // A non-zero PageSize makes the search paged, so result sets larger than the server's
          // size limit are still returned in full.
          searcher.PageSize        = 1000;
          searcher.PropertiesToLoad.Add(DNSHOSTNAME);
          searcher.PropertiesToLoad.Add(SAM);
          searcher.PropertiesToLoad.Add(OC);
          searcher.PropertiesToLoad.Add(OS);

          // Used as the suffix for computers that have no dNSHostName.
          string myDomainFqdn = IPGlobalProperties.GetIPGlobalProperties ().DomainName;

          // DNs go ten per filter, e.g. 23 DNs give searches of 10, 10 and 3. Each DN adds a term
          // for the object itself and one using the in-chain memberOf rule for its transitive
          // members; the whole filter keeps only groups and computers. Aggregate is never called
          // on an empty chunk because the loop runs only while DNs remain.
          while (dns.Any()) {
            var thisChunk = dns.Take (10);
            dns = dns.Skip(10);
            searcher.Filter = string.Format ("(&(|{0})(|(objectClass=group)(objectClass=computer)))", 
                                             thisChunk.Select (dn => string.Format("(distinguishedName={0})(memberOf:1.2.840.113556.1.4.1941:={0})", StringUtil.LDAPEscapeSearchAttribute(dn))).Aggregate ((exp1, exp2) => exp1 + exp2));

            log.DebugFormat("Search: {0}", searcher.Filter);

            using (var rlist = searcher.FindAll ()) {
              foreach (SearchResult r in rlist) {
                // A result that is neither a computer nor a group yields null and matches no case
                // below.
                string objectClass = GetMultiPropertyStringMatchOrNull(r.Properties, OC, COMPUTER_OR_GROUP);

                switch (objectClass) {
                  case COMPUTER:
                    string saml = GetPropertyStringOrNull(r.Properties, SAM);
                    if (saml == null) {
                      // This is not supposed to happen
                      log.DebugFormat("Could not find SAM for one of the results of search: {0}", searcher.Filter);
                      continue;
                    }

                    // Computer sAMAccountNames end with "$"; "WS01$" becomes "ws01", the form
                    // compared with data store names.
                    saml = saml.ToLower().TrimEnd(new char [] {'$'});

                    string dnshostname = GetPropertyStringOrNull(r.Properties, DNSHOSTNAME);
                
                    // The first result for a computer wins, so a computer matched in several
                    // chunks keeps its first host name.
                    if (res.ContainsKey(saml)) {
                      continue;
                    }
                    if (dnshostname != null) {
                      res.Add(saml, dnshostname.ToLower());
                    } else {
                      // Append our domain name
                      res.Add(saml, string.Format("{0}.{1}", saml, myDomainFqdn));
                    }
                    break;
                  case GROUP:
                    // Groups with no readable objectSid, or from another domain, are ignored.
                    var osBytes = GetPropertyBytesOrNull (r.Properties, OS);
                    if (osBytes != null) {
                      var sid = new SecurityIdentifier (osBytes, 0);
                      if (sid.IsEqualDomainSid (myDomainSid)) {
                        gidSidsForComputers.Add (sid);
                      }
                    }
                    break;
                }
              }
            }
          }
        }
      }

      // Adds computers that belong to a collected group only through their primary group.
      this.AddComputersWithMatchingPGIDs (ref res, gidSidsForComputers);
      return res;

    }

    /// <summary>
    /// Searches this domain for computers whose primaryGroupID equals the value ByteUtil.RID gives
    /// for each group SID, ten SIDs per filter, and adds any not already in computers using the
    /// same name rules as GetTransitiveComputersForGroupSids.
    /// </summary>
    private void AddComputersWithMatchingPGIDs (ref Dictionary<string, string> computers, IEnumerable<SecurityIdentifier> groups)
    {
      using (var dController = DomainController.GetDomainController(new DirectoryContext(DirectoryContextType.DirectoryServer, NetUtil.GetFQDN()))) {
        using (var searcher = dController.GetDirectorySearcher ()) {
          searcher.PageSize = 1000;
          searcher.PropertiesToLoad.Add(DNSHOSTNAME);
          searcher.PropertiesToLoad.Add(SAM);

          string myDomainFqdn = IPGlobalProperties.GetIPGlobalProperties ().DomainName;

          while (groups.Any()) {
            var thisChunk = groups.Take (10);
            groups = groups.Skip(10);

            searcher.Filter = string.Format ("(&(|{0})(objectClass=computer))", 
                                             thisChunk.Select (sid => string.Format(@"(primaryGroupID={0})", ByteUtil.RID(sid))).Aggregate ((exp1, exp2) => exp1 + exp2));
            log.DebugFormat("Search: {0}", searcher.Filter);
            using (var rlist = searcher.FindAll ()) {
              foreach (SearchResult r in rlist) {
                string saml = GetPropertyStringOrNull(r.Properties, SAM);
                if (saml == null) {
                  // This is not supposed to happen
                  log.DebugFormat("Could not find SAM for one of the results of search: {0}", searcher.Filter);
                  continue;
                }
                saml = saml.ToLower().TrimEnd(new char [] {'$'});

                string dnshostname = GetPropertyStringOrNull(r.Properties, DNSHOSTNAME);               
            
                // Computers already found keep their earlier host name.
                if (!computers.ContainsKey(saml)) {
                  if (dnshostname != null) {
                    computers.Add(saml, dnshostname.ToLower());
                  } else {
                    // Append our domain name because we couldn't find it in the AD entry
                    computers.Add(saml, string.Format("{0}.{1}", saml, myDomainFqdn));
                  }
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Parses the SDDL as a non-container, non-directory-object descriptor; invalid SDDL throws
    /// from the constructor to the caller. Only AccessAllowed and AccessDenied ACEs are kept.
    /// </summary>
    private SDSids SDDLToSids(string sddl)
    {
      SDSids ret = new SDSids ();

      CommonSecurityDescriptor csd = new CommonSecurityDescriptor(false, false, sddl);
      AceEnumerator en = csd.DiscretionaryAcl.GetEnumerator();
      while (en.MoveNext()) {
        CommonAce ace = (CommonAce) en.Current;

        try {
          SecurityIdentifier sid = ace.SecurityIdentifier;

          if (ace.AceType == AceType.AccessAllowed) {
            ret.allow.Add(sid);
          } else if (ace.AceType == AceType.AccessDenied) {
            ret.deny.Add(sid);
          }
        } catch (COMException cEx) {
          // When the COM error matches the code checked here, the SID is logged as no longer
          // present in the domain; any other failure on an ACE is logged and that ACE is skipped.
          if (cEx.ErrorCode == -2147023564) {
            log.Debug("The domain object with SID " + ace.SecurityIdentifier.ToString() + " can no longer be found in the domain. There will be a missing user/group/computer in one or more of your configuration pages!");
          }
        } catch (Exception ex) {
          log.Debug(ex.ToString());
        }
      }
      return ret;
    }

    /// <summary>
    /// Checks IsWriteLockHeld first, so a call on a thread without the write lock does nothing
    /// instead of throwing SynchronizationLockException.
    /// </summary>
    public void ReleaseWriteLock ()
    {
      log.Debug("ReleaseWriteLock");
      if (this.settingsLock.IsWriteLockHeld) {
        this.settingsLock.ExitWriteLock();
      }
    }

    /// <summary>
    /// Reads only the registry copy under the read lock; a null result means the setting is absent
    /// and becomes KeyNotFoundException, which the two-argument overload and the SDDL setting scan
    /// rely on.
    /// </summary>
    public override string GetString(string name)
    {
      log.DebugFormat("GetString {0}", name);

      using (Locker.ReadLock(this.settingsLock)) {
        if (!this.isCacheLoaded) {
          log.Debug("Cache has not been loaded from the partition yet, returning answer from stale DSCache");
        }

        string res = RegistryUtilities.GetRegistrySetting(SETTING_KEY, CACHE_SUBKEY, name, null);
        if (res == null) {
          throw new KeyNotFoundException();
        }
        log.DebugFormat("result: {0}", res);
        return res;
      }
    }

    /// <summary>
    /// Turns an absent setting into defaultValue; other exceptions still propagate.
    /// </summary>
    public override string GetString(string name, string defaultValue)
    {
      try {
        return this.GetString(name);
      } catch (KeyNotFoundException) {
        return defaultValue;
      }
    }

    /// <summary>
    /// Same lookup as GetString on the secure subkey, logging only that a value was found, not the
    /// value.
    /// </summary>
    public override string GetSecureString(string name)
    {
      log.DebugFormat("GetSecureString {0}", name);

      using (Locker.ReadLock(this.settingsLock)) {
        if (!this.isCacheLoaded) {
          log.Debug("Cache has not been loaded from the partition yet, returning answer from stale DSCacheDC");
        }

        string res = RegistryUtilities.GetRegistrySetting(SETTING_KEY, SECURE_CACHE_SUBKEY, name, null);
        if (res == null) {
          throw new KeyNotFoundException();
        }
        log.Debug("result found");
        return res;
      }
    }

    public override string GetSecureString(string name, string defaultValue)
    {
      try {
        return this.GetSecureString(name);
      } catch (KeyNotFoundException) {
        return defaultValue;
      }
    }

    /// <summary>
    /// Runs ForestTrustTest.exe from the entry assembly's folder, so a crash inside the forest
    /// trust API ends that helper rather than this process. Only exit code 42 within ten seconds
    /// counts as usable; a missing file or a launch error gives false.
    /// </summary>
    private bool IsForestTrustAPISane () 
    {
      string selfBase = Path.GetDirectoryName(Assembly.GetEntryAssembly ().Location);
      string ftTest = Path.Combine(selfBase, "ForestTrustTest.exe");

      try {
        Process p = Process.Start(new ProcessStartInfo () { FileName = ftTest, 
                                                             WorkingDirectory = selfBase,
                                                             ErrorDialog = false,
                                                             WindowStyle = ProcessWindowStyle.Hidden });

        using (p) {
          // A helper still running after the wait is killed rather than left alive, and counts as
          // a failure.
          if (!p.WaitForExit(10000)) {
            p.Kill();
            return false;
          }

          return p.ExitCode == 42;
        }
      } catch (Exception ) {
        // Pretend it didn't work.
      }
      return false;
    }

    /// <summary>
    /// Fills the domain maps once under the domainLock write lock and returns whether that
    /// succeeded; any exception is logged and leaves domainsRead as it was.
    /// </summary>
    private bool CacheDomainInfo()
    {
      try {
        using (Locker.WriteLock(this.domainLock)) {
          if (!this.domainsRead) {

            // Refreshes the domain info when no forest name is known, e.g. when the constructor
            // calls this before LoadCache.
            if (String.IsNullOrEmpty(this.di.DomainForestName)) {
              this.di = DomainConfigUtil.GetDomainInfo();
            }

            var forestsToSearch = new List<Forest> ();

            // The current forest is always searched; trusted forests are added only when the trust
            // helper passes and CheckForestTrusts is "true".
            var currentForest   = Forest.GetCurrentForest ();
            log.DebugFormat("My forest: {0}", currentForest.Name);
            forestsToSearch.Add (currentForest);

            if (this.IsForestTrustAPISane()) {
              if (this.GetString("CheckForestTrusts", "true") == "true") {
                // A trusted forest that cannot be opened is only logged; its top-level name routes
                // are still recorded.
                foreach (ForestTrustRelationshipInformation fti in currentForest.GetAllTrustRelationships()) {

                  try {
                    log.DebugFormat("Adding forest: {0}", fti.TargetName);
                    forestsToSearch.Add (Forest.GetForest (new DirectoryContext(DirectoryContextType.Forest, fti.TargetName)));
                  } catch (Exception ex) {
                    log.DebugFormat("Could not add forest {0} to list {1}", fti.TargetName, ex.ToString());
                  }

                  foreach (TopLevelName tln in fti.TopLevelNames) {
                    if (tln.Status == TopLevelNameStatus.Enabled) {
                      log.DebugFormat("Enabled UPN route: {0}->{1}", tln.Name, fti.TargetName);
                      // Set rather than added: a retry after a failed attempt meets the suffixes
                      // that attempt already routed.
                      this.forestByUPNSuffix[tln.Name.ToLowerInvariant()] = fti.TargetName.ToLowerInvariant();
                    }
                  }
                  // Excluded names route to the current forest name as returned, not lowercased.
                  foreach (string ex_tln in fti.ExcludedTopLevelNames) {
                    log.DebugFormat("UPN route exception: {0}-> my forest ({1})", ex_tln, currentForest.Name);
                    this.forestByUPNSuffix[ex_tln.ToLowerInvariant()] = currentForest.Name;
                  }
                }
              } else {
                log.Info("Skipped checking other forest namespaces due to configuration setting.");
              }
            } else {
              log.Error("The Microsoft .NET Framework on this machine needs a hotfix for the Forest Trust API. Skipped checking other forest namespaces to avoid a crash.");
            }

            foreach (Forest thisForest in forestsToSearch) {
              try {

                // Each forest's global catalog is found through GetWorkingGCForForest; a failure
                // anywhere in one forest is logged and the scan moves on to the next forest.
                using (var thisForestGC = this.GetWorkingGCForForest (thisForest)) {
                  DirectoryEntry configSpace = thisForestGC.GetDirectoryEntry ();

                  // "CN=Configuration" might not always be the 2nd one, so it's pretty 
                  // irresponsible to do ad-hoc thisForestGCParent.Parent.Parent.Parent.Parent.Parent
                  while (configSpace != null && configSpace.Name != "CN=Configuration" ) {
                    DirectoryEntry configSpaceParent = configSpace.Parent;
                    configSpace.Dispose();
                    configSpace = configSpaceParent;
                  }

                  // If the directory listing exists, pull all the netbios names off of it:

                  if (configSpace != null) {
                    using (var searcher = thisForestGC.GetDirectorySearcher ()) {

                      searcher.PageSize = 1000;

                      searcher.SearchRoot = configSpace;
                      // Objects under CN=Configuration that carry a NetBIOS name supply each
                      // domain's DNS root, NetBIOS name and naming-context DN.
                      searcher.Filter     = "(nETBIOSName=*)";

                      searcher.PropertiesToLoad.AddRange(new string[] {"dnsRoot", "nETBIOSName", "nCName"});

                      using (var srl = searcher.FindAll()) {
                        foreach (SearchResult netBIOSSearchResult in srl) {
                          // Indexing [0] throws if an attribute is absent, which ends the scan of
                          // this forest through the catch below.
                          string dnsRoot   = ((string)netBIOSSearchResult.Properties["dnsRoot"][0]).ToLowerInvariant();
                          string nbName    = ((string)netBIOSSearchResult.Properties["nETBIOSName"][0]).ToUpperInvariant();

                          string nCName    = ((string)netBIOSSearchResult.Properties["nCName"][0]).ToLowerInvariant();

                          log.DebugFormat("Map {0}<->{1}<->{2}", 
                                          nCName, dnsRoot, nbName);
                          // E.g. dnsRoot "Emea.Corp.Local", NetBIOS "emea" and nCName
                          // "DC=emea,DC=corp,DC=local" give "emea.corp.local", "EMEA" and
                          // "dc=emea,dc=corp,dc=local" in every map. Indexer assignment lets a
                          // retry overwrite entries from an earlier partial run.
                          this.domainsFQDN2NB[dnsRoot]      = nbName;
                          this.domainsNB2FQDN[nbName]  = dnsRoot;
                          this.domainsDN2FQDN[nCName] = dnsRoot;
                          this.domainsFQDN2DN[dnsRoot] = nCName;

                          this.domainsDN2NB[nCName]          = nbName;

                          this.forestByDomainFQDN[dnsRoot]   = thisForest.Name;

                          // Contacts each listed domain to read its SID; a domain that cannot be
                          // reached ends the scan of the rest of this forest.
                          using (var queryDomain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, dnsRoot) ) ) {
                            var sid = this.GetDomainSid(queryDomain);
                            this.domainsSid2DN[sid]     = nCName;
                            this.domainsSid2Forest[sid] = thisForest.Name;
                          }
                        }
                      }
                    }
                    configSpace.Dispose();
                  }
                }
              } catch (Exception ex) {
                log.ErrorFormat("Could not find a global catalog for forest {0}: {1}", thisForest.Name, ex.ToString());
              }

              // Each forest is disposed after its scan, whether or not the scan succeeded.
              thisForest.Dispose();
            }

            forestsToSearch.Clear();

            // At least one NetBIOS mapping is required; otherwise the next NormalizeDomain or
            // NormalizeUsername retries the whole read.
            this.domainsRead = (domainsNB2FQDN.Count > 0);
          }
        }
      } catch (Exception topLevelCatch) {
        log.Debug("CacheDomainInfo caught exception: " + topLevelCatch.ToString());
      }

      // This path is reached from NormalizeDomain while that method holds the read lock; Locker
      // gives it up for the WriteLock above.
      using (Locker.ReadLock (domainLock)) return this.domainsRead;
    }

    /// <summary>
    /// Tries the global catalog of this machine's site first, then every catalog in the forest, and
    /// returns the first that can reach CN=Configuration; all others are disposed. If none
    /// qualifies it returns null, and the caller's per-forest catch logs the resulting failure.
    /// </summary>
    private GlobalCatalog GetWorkingGCForForest (Forest fs)
    {
      GlobalCatalog retGc = null;

      GlobalCatalogCollection allGcs = null;
      GlobalCatalog [] orderedList;

      try {
        allGcs = fs.FindAllGlobalCatalogs ();
        // One extra slot at the front holds the preferred catalog; if listing all catalogs fails,
        // only that one is tried.
        orderedList = new GlobalCatalog [allGcs.Count + 1];
      } catch {
        orderedList = new GlobalCatalog [1];
      }

      try {
        orderedList[0] = fs.FindGlobalCatalog (ActiveDirectorySite.GetComputerSite ().Name);
      } catch (Exception ) {
        // When the site cannot be found, any catalog of the forest is used as the first candidate;
        // a failure here reaches the caller.
        orderedList[0] = fs.FindGlobalCatalog ();
      }

      if (allGcs != null) {
        allGcs.CopyTo(orderedList, 1);
      }

      foreach (GlobalCatalog thisGcBrowse in orderedList) {
        try {
          log.DebugFormat("Try GC: {0}", thisGcBrowse.Name);
          DirectoryEntry configSpace = thisGcBrowse.GetDirectoryEntry ();

          // "CN=Configuration" might not always be the 2nd one, so it's pretty 
          // irresponsible to do ad-hoc thisForestGCParent.Parent.Parent.Parent.Parent.Parent
          while (configSpace != null && configSpace.Name != "CN=Configuration" ) {
            DirectoryEntry configSpaceParent = configSpace.Parent;
            configSpace.Dispose();
            configSpace = configSpaceParent;
          }

          if (configSpace != null) {
            configSpace.Dispose();
            retGc = thisGcBrowse;
            break;
          }
        } catch (Exception ex) {
          log.DebugFormat("Exception: {0}", ex.ToString());
        }
      }

      // Destroy all GlobalCatalog that do *not* refer to retGc
      foreach (GlobalCatalog gc in orderedList) {
        if (gc != retGc) {
          gc.Dispose();
        }
      }

      return retGc;
    }

    /// <summary>
    /// Searches the forest's global catalog for the UPN and fills the ref values from the first
    /// acceptable result; when none is acceptable they keep their incoming values.
    /// </summary>
    private void SearchForestByUPN (Forest f, string upn, 
                                    ref string nbDomain, 
                                    ref string nbUsername,
                                    ref string fqdnDomain )
    {
      log.DebugFormat("Search forest {0} for {1}", f?.Name ?? "<null>", upn);

      using (GlobalCatalog forestGC = f.FindGlobalCatalog ()) {
        using (DirectorySearcher ds = forestGC.GetDirectorySearcher ()) {
          ds.PageSize = 1000;
          ds.PropertiesToLoad.Add(SAM);
          ds.PropertiesToLoad.Add(UPN);
          ds.PropertiesToLoad.Add(DN);

          // parts[0] is the name before "@" and parts[1] the suffix; callers pass only names
          // containing "@".
          string [] parts = upn.ToLowerInvariant().Split(new char[] {'@'} );

          ds.Filter = string.Format ("(|(&({0}={1})(objectClass=user))(&({2}={3})(objectClass=user)(!{4}=*)))",
                                     UPN, StringUtil.LDAPEscapeSearchAttribute(upn),
                                     SAM, StringUtil.LDAPEscapeSearchAttribute(parts [0]),
                                     UPN);
          using (var srl = ds.FindAll ())
          foreach (SearchResult sr in srl) {
            string srUPN = this.GetPropertyStringOrNull(sr, UPN)?.ToLowerInvariant();
            string saml  = this.GetPropertyStringOrNull(sr, SAM)?.ToLowerInvariant();
            string dn    = this.GetPropertyStringOrNull(sr, DN)?.ToLowerInvariant();

            // The domain part starts at the first "dc=", e.g.
            // "cn=user1,ou=staff,dc=emea,dc=corp,dc=local" gives "dc=emea,dc=corp,dc=local", the
            // key form of the DN maps.
            int idx      = dn?.IndexOf("dc=") ?? -1;

            if (-1 == idx) {
              throw new ArgumentOutOfRangeException("Can't find domain part of distinguishedName");
            }

            string domainPart = dn.Substring(idx);

            log.DebugFormat("Search result {0} {1} {2} ({3})", 
                            srUPN, saml, dn, domainPart);

            if (srUPN != null) {
              nbUsername   = saml;
              using (Locker.ReadLock (domainLock)) {
                // A domain missing from the maps throws KeyNotFoundException out to the caller.
                nbDomain     = this.domainsDN2NB[domainPart];
                fqdnDomain   = this.domainsDN2FQDN[domainPart];
              }
              return;
            } else {
              string userDomainFqdn = null;
              using (Locker.ReadLock (domainLock)) {
                userDomainFqdn = this.domainsDN2FQDN[domainPart];
              }
              // A result matched only by sAMAccountName is accepted only if its domain FQDN equals
              // the UPN suffix, since the same account name can exist in several domains.
              if (userDomainFqdn == parts [1]) {
                nbUsername = saml;

                using (Locker.ReadLock (domainLock)) {
                  nbDomain   = this.domainsDN2NB[domainPart];
                  fqdnDomain = this.domainsDN2FQDN[domainPart];
                }
                return;
              }
            }
          }
          log.Debug("No macthing user in this forest");
        }
      }
    }

    /// <summary>
    /// Tries UPN suffix routes from longest to shortest, stopping before a single label:
    /// "a.emea.corp.local" tries "a.emea.corp.local", "emea.corp.local" and "corp.local" but not
    /// "local". The first routed suffix is searched and the method returns even if no user was
    /// found there.
    /// </summary>
    private void SearchByUPN (string upn, 
                              ref string nbDomain, 
                              ref string nbUsername,
                              ref string fqdnDomain )
    {
      log.DebugFormat("SearchByUPN {0}", upn);

      string domainPart = upn.ToLowerInvariant().Split('@')[1];

      string [] suffixes = domainPart.Split('.');

      string fqdn = null;

      while (suffixes.Length > 1 ) {
        string testSuffix = string.Join (".", suffixes);

        try {
          using (Locker.ReadLock (this.domainLock)) {
            fqdn = this.forestByUPNSuffix[testSuffix];
          }
          log.DebugFormat("Matching rule to forest {0}", fqdn);

          using (Forest f = Forest.GetForest(new DirectoryContext (DirectoryContextType.Forest, fqdn))) {
            this.SearchForestByUPN(f, upn, ref nbDomain, ref nbUsername, ref fqdnDomain);
          }

          return;
        } catch (KeyNotFoundException ) { }
        suffixes = suffixes.Skip(1).ToArray();
      }

      // No suffix matched a trust route, so the name is looked up in the current forest.
      log.Debug("No matching rule, so using my forest");
      using (Forest f = Forest.GetCurrentForest()) {
        this.SearchForestByUPN (f, upn, ref nbDomain, ref nbUsername, ref fqdnDomain);
      }
    }

    /// <summary>
    /// Finds the UPN of sAMAccountName nbUsername in domain fqdn; the domain must be in both maps
    /// or KeyNotFoundException reaches the caller. When no result lies in that domain, upn keeps
    /// its incoming value.
    /// </summary>
    private void SearchByFQDN (string fqdn, 
                               string nbUsername,
                               ref string upn)
    {
      log.DebugFormat("SearchByFQDN {0}/{1}", fqdn, nbUsername);

      string forestFQDN = null;
      string domainDN   = null;

      using (Locker.ReadLock (domainLock)) {
        forestFQDN = this.forestByDomainFQDN[fqdn];
        domainDN   = this.domainsFQDN2DN[fqdn];
      }

      using (Forest f = Forest.GetForest(new DirectoryContext (DirectoryContextType.Forest, forestFQDN))) {
        log.DebugFormat("Search forest {0}", f.Name);

        using (GlobalCatalog forestGC = f.FindGlobalCatalog ()) {
          using (DirectorySearcher ds = forestGC.GetDirectorySearcher ()) {
            ds.PageSize = 1000;
            ds.PropertiesToLoad.Add(UPN);
            ds.PropertiesToLoad.Add(DN);

            ds.Filter = string.Format ("(&({0}={1})(objectClass=user))",
                                       SAM, StringUtil.LDAPEscapeSearchAttribute(nbUsername));
            using (var srl = ds.FindAll ())
            foreach (SearchResult sr in srl) {
              string srUPN = this.GetPropertyStringOrNull(sr, UPN)?.ToLowerInvariant(); // Optional, may be null
              string dn    = this.GetPropertyStringOrNull(sr, DN)?.ToLowerInvariant(); 

              int idx      = dn?.IndexOf("dc=") ?? -1;

              if (-1 == idx) {
                throw new ArgumentOutOfRangeException("Can't find domain part of distinguishedName");
              }

              string srDomainPart = dn.Substring(idx);

              log.DebugFormat("Search result {0} {1} ({2})", 
                              srUPN, dn, srDomainPart);

              if (srDomainPart == domainDN) {
                if (srUPN != null) {
                  upn   = srUPN;
                  return;
                } else {
                  upn = string.Format ("{0}@{1}", nbUsername, fqdn);
                  return;
                }
              }
            }
          }
        }
      }
      
      log.Debug("No macthing user found");
    }

    /// <summary>
    /// Accepts either a NetBIOS or a DNS domain name, since NormalizeDomain tries both.
    /// </summary>
    public override string GetFqdnDomain (string netbiosDomain)
    {
      string nbDomain;
      string fqdnDomain;
      this.NormalizeDomain(netbiosDomain, out nbDomain, out fqdnDomain);
      return fqdnDomain;
    }
    
    /// <summary>
    /// Tries the input first as an FQDN, then as a NetBIOS name: "emea.corp.local" maps to "EMEA"
    /// and back, and "emea" misses the first map and is found as "EMEA". A name in neither map
    /// throws KeyNotFoundException from the catch block.
    /// </summary>
    public override void NormalizeDomain (string domain, out string nbDomain, out string fqdnDomain)
    {
      log.DebugFormat("NormalizeDomain for {0}", domain);

      using (Locker.ReadLock (this.domainLock)) {
        // Domain info is read on demand if an earlier read failed; a second failure throws.
        if (!this.domainsRead) {
          this.CacheDomainInfo();
        }

        if (!this.domainsRead) {
          throw new Exception("Could not read domain info");
        }

        try {
          nbDomain    = this.domainsFQDN2NB[domain.ToLowerInvariant()];
          fqdnDomain  = this.domainsNB2FQDN[nbDomain.ToUpperInvariant()];
        } catch (KeyNotFoundException ) {
          fqdnDomain  = this.domainsNB2FQDN[domain.ToUpperInvariant()];
          nbDomain    = this.domainsFQDN2NB[fqdnDomain.ToLowerInvariant()];
        }
      }
    }

    public override Melvator.Util.DomainConfigUtil.DomainInfo GetDomainInfo ()
    {
      return this.di;
    }

    /// <summary>
    /// The first call for a setting parses its range list and stores it; later calls use the stored
    /// list until LoadCache clears it. An absent or empty setting returns false and stores nothing,
    /// so it is read again on every call.
    /// </summary>
    public override bool MatchesIPAddressRangeList(string settingName, IPAddress candidate)
    {
      log.Debug("MatchesIPAddressRangeList");

      using (Locker.ReadLock(this.settingsLock)) {
        if (this.ipRangeLists.ContainsKey(settingName)) {
          return IPMatchLoop (this.ipRangeLists[settingName], candidate);
        } else {
          string ranges = this.GetString(settingName, "");

          if (ranges != null && ranges.Length > 0)  {
            List<IPAddressRange> lr = IPAddressRange.ParseList(ranges);
            // Locker gives the read lock held here up for the write lock.
            using (Locker.WriteLock (this.settingsLock)) {
              this.ipRangeLists[settingName] = lr;
            }
            return IPMatchLoop (lr, candidate);
          } else {
            return false;
          }
        }
      }
    }

    /// <summary>
    /// True at the first range containing the candidate; an empty list gives false.
    /// </summary>
    private bool IPMatchLoop (List<IPAddressRange> lr, IPAddress candidate)
    {
      foreach (IPAddressRange range in lr) {
        log.DebugFormat("Test range {0} for {1}", range.ToString(), candidate.ToString());
        if (range.IsInRange(candidate)) {
          log.Debug("True");
          return true;
        }
        log.Debug("False");
      }

      return false;
    }

    /// <summary>
    /// Compiles the setting once, case-insensitively, and stores it until the next LoadCache.
    /// IsMatch finds the pattern anywhere unless it is anchored, so "abc" matches "xabcx". An empty
    /// or absent setting gives false; an invalid pattern throws from the Regex constructor and
    /// stores nothing.
    /// </summary>
    public override bool MatchesRegexSetting(string settingName, string testString)
    {
      log.Debug("MatchesRegexSetting");

      using (Locker.ReadLock(this.settingsLock)) {
        if (this.regexSettings.ContainsKey(settingName)) {
          return this.regexSettings[settingName].IsMatch(testString);
        } else {
          string regexStr = this.GetString(settingName, "");

          if (regexStr == string.Empty) {
            return false;
          }

          Regex regex = new Regex(regexStr, RegexOptions.IgnoreCase);
          using (Locker.WriteLock (this.settingsLock)) {
            this.regexSettings[settingName] = regex;
          }
          return regex.IsMatch(testString);
        }
      }
    }

    private NameEntry NameCacheGet (string name)
    {
      string key = name.ToLowerInvariant();

      log.DebugFormat("NameCacheGet: {0}", key);

      using (Locker.ReadLock (this.domainLock)) {
        return (NameEntry)this.nameLookupCache.Get(key);
      }
    }

    private void NameCacheSet (NameEntry entry)
    {
      log.DebugFormat("NameCacheSet: {0}({3})\\{1} and {2}", 
                      entry.domain?.ToLowerInvariant(), entry.username?.ToLowerInvariant(), entry.upn?.ToLowerInvariant(), entry.fqdn?.ToLowerInvariant()
                     );

      using (Locker.WriteLock (this.domainLock)) {
        if (entry.domain != null && entry.username != null) {
          this.nameLookupCache.Set(string.Format ("{0}\\{1}", entry.domain.ToLowerInvariant(), entry.username.ToLowerInvariant()), entry, this.cacheExpire);
        }
        if (entry.fqdn != null && entry.username != null && entry.fqdn != entry.domain) {
          this.nameLookupCache.Set(string.Format ("{0}\\{1}", entry.fqdn.ToLowerInvariant(),   entry.username.ToLowerInvariant()), entry, this.cacheExpire);
        }
        if (entry.upn != null) {
          this.nameLookupCache.Set(string.Format ("{0}", entry.upn.ToLowerInvariant()), entry, this.cacheExpire);
        }
      }
    }

    public override void NormalizeUsername (string domain, string username, out string nbDomain,
                                            out string nbUsername, out string upn, out string fqdnDomain)
    {
      // The read lock is held only for this check; the lookups below take domainLock separately.
      using (Locker.ReadLock (this.domainLock)) {
        if (!this.domainsRead) {
          this.CacheDomainInfo();
        }

        if (!this.domainsRead) {
          throw new Exception("Could not read domain info");
        }
      }

      // Remove OTP from username if detected e.g. user+123456 => user
      try {
        AuthUtil.ParsedOTPData otpData;
        // A trailing OTP is removed, e.g. "user+123456" becomes "user"; any parse error is ignored
        // and the username kept.
        if (AuthUtil.TryParseOTPAndCredentials(this, username, null, out otpData)) {
          username = otpData.username;
        }
      } catch (Exception ) {
      }

      // Any value other than "true" turns off UPN handling, including the cache and directory
      // lookups below.
      bool enableUPN = (this.GetString("UPNSupport", "true") == "true");

      nbDomain = domain;
      fqdnDomain = null;
      nbUsername = username;

      string extractedDomain = domain;
      string fqdnDomainExtracted = domain;

      // Try to extract domain proper domain names; we might learn something
      if (domain != null && domain != string.Empty) {
        try {
          this.NormalizeDomain(domain, out extractedDomain, out fqdnDomainExtracted);
          nbDomain = extractedDomain;
          fqdnDomain = fqdnDomainExtracted;
        } catch (Exception e) {
          log.DebugFormat("Cannot normalize domain {0}, {1}", domain, e.ToString());
        }
      }

      // Username in UPN form? Then construct the username followed by a canonical UPN
      if (username.Contains ("@") & enableUPN) {
        upn = username;
        string [] parts = username.Split(new char [] { '@' });
        nbUsername = parts[0];

        try {
          this.NormalizeDomain(parts[1], out extractedDomain, out fqdnDomainExtracted);
          nbDomain = extractedDomain;
          fqdnDomain = fqdnDomainExtracted;
        } catch (Exception e) {
          log.DebugFormat("Cannot normalize domain {0}, {1}", parts[1], e.ToString());
        }
      } else {
        upn        = username + "@" + fqdnDomainExtracted;
      }

      // At this point, nbDomain and nbUsername can be trusted. They might not actually exist in DNS, but
      // that's a separate lookup, for the next step.

      // At least one of them might be wrong, however.

      NameEntry cacheUPN         = null;
      // Each holds a cache hit or stays null; both null makes the final log report that no cache
      // entry was used.
      NameEntry cacheNbNameFQDN  = null;

      if (enableUPN) {
        // Is there an entry for this UPN already? Then use the EXACT unified, forest-wide username and nbDomain, because it's cached!
        // This is necessary for cross forest rules. A UPN cannot contain a suffix which has a corresponding Domain inside the same forest.

        if (username.Contains ("@") & enableUPN) {
          // Case 1 : We were given an UPN from the start. Use the cheap version if in cache:
          upn   = username;

          cacheUPN = this.NameCacheGet (upn);

          // A cache hit replaces the user and NetBIOS domain but leaves fqdnDomain as normalised
          // above.
          if (cacheUPN != null) {
            nbUsername = cacheUPN.username;
            nbDomain   = cacheUPN.domain;
          } else {
            // .. and if not, try to find the UPN. Update the cache with correct answers as a side effect!
            try {
              this.SearchByUPN(upn, ref nbDomain, ref nbUsername, ref fqdnDomain);
              this.NameCacheSet(new NameEntry() { domain = nbDomain, fqdn = fqdnDomain, username = nbUsername, upn = upn });
            } catch (Exception e) {
              log.WarnFormat("Could not look up user by UPN: {0}, {1}", upn, e.ToString());
              // A failed search is still cached with the best names known, so repeat logins within
              // five minutes skip the directory.
              this.NameCacheSet(new NameEntry() { domain = nbDomain, fqdn = fqdnDomain, username = nbUsername, upn = upn });
            }
          }
        } else {
          // Case 2: We were given a netbios username. Look it up as domain\sAMAccountName:
          nbDomain   = extractedDomain;
          nbUsername = username;

          cacheNbNameFQDN = this.NameCacheGet (extractedDomain + "\\" + username);

          if (cacheNbNameFQDN != null) {
            upn        = cacheNbNameFQDN.upn;
            nbDomain   = cacheNbNameFQDN.domain;
            fqdnDomain = cacheNbNameFQDN.fqdn;
          } else  {
            // .. and if not, try to find the UPN. Update the cache with correct answers as a side effect!
            try {
              // Only a successful search is cached; after a failure the UPN keeps the "user@fqdn"
              // form built earlier.
              this.SearchByFQDN(fqdnDomainExtracted, nbUsername, ref upn);
              this.NameCacheSet(new NameEntry() { domain = nbDomain, fqdn = fqdnDomain, username = nbUsername, upn = upn });
            } catch (Exception) {
              log.WarnFormat("Could not look up user by fqdn name: {0}/{1}", fqdnDomainExtracted, nbUsername);
            }
          }
        }
      }

      // The cache flag is true when either lookup above returned an entry.
      log.DebugFormat("NormalizeUsername input: {0}\\{1} to nb: {2}\\{3}, upn: {4} from cache: {5}", 
                      domain, username, nbDomain, nbUsername, upn, !(cacheUPN == null && cacheNbNameFQDN == null));

     }
  }
}
