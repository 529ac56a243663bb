using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Melvator.Configuration;
using Melvator.DrasaVio.DataStore.ActiveDirectory.Configuration;
using Melvator.Util;
using Melvator.YubiAuth;

namespace Melvator.DrasaVio.DataStore.ActiveDirectory
{
    /// <summary>
    /// The data store in the DrasaVio application partition (the layout PartitionInstaller
    /// creates): keys, settings, secure settings, password hashes, computers and user PINs, each
    /// kind in its container, one object per record. Reads go to the configured domain controller
    /// and writes to the writeable one, each over the one connection opened by Connect and closed
    /// by Dispose (Mono's LDAP client can bring the process down while it disconnects, so only
    /// AddUserToBootstrap opens and closes connections of its own). Lists are read entry by entry.
    /// DPAPI keys and the cached key and UPN mappings are a workstation's own and have no place in
    /// the partition: those calls throw NotImplementedException, as the lookup handler expects.
    /// </summary>
    public class ActiveDirectoryDataStore : IDataStore, IConfigurable, IDisposable
    {
        private const string KEYS = "DrasaVioKeys";
        private const string SETTINGS = "DrasaVioSettings";
        private const string SECURE_SETTINGS = "DrasaVioSecureSettings";
        private const string HASHES = "DrasaVioHashes";
        private const string COMPUTERS = "DrasaVioComputers";
        private const string USER_PINS = "DrasaVioUserPins";
        private static readonly string[] CONTAINERS = { KEYS, SETTINGS, SECURE_SETTINGS, HASHES, COMPUTERS, USER_PINS };

        private const string KEY_CLASS = "melvatorDrasaVioKey";
        private const string SETTING_CLASS = "melvatorDrasaVioSetting";
        private const string HASH_CLASS = "melvatorDrasaVioHash";
        private const string COMPUTER_CLASS = "melvatorDrasaVioComputer";
        private const string USER_PIN_CLASS = "melvatorDrasaVioUserPin";

        private const string ATT_USERNAME = "melvatorDrasaVioUsername";
        private const string ATT_DOMAIN = "melvatorDrasaVioDomain";
        private const string ATT_PUBLIC_ID = "melvatorDrasaVioPublicId";
        private const string ATT_SETTING_VALUE = "melvatorDrasaVioSettingValue";
        private const string ATT_PASSWORD_HASH = "melvatorDrasaVioPasswordHash";
        private const string ATT_IP_ADDRESS = "melvatorDrasaVioIPAddress";
        private const string ATT_PIN_HASH = "melvatorDrasaVioPinHash";
        private const string ATT_PIN_LENGTH = "melvatorDrasaVioPinLength";
        private const string ATT_MODIFY_TIMESTAMP = "modifyTimeStamp";
        private const string BOOTSTRAP_GROUP = "BootstrapGroup";

        /// <summary>
        /// The attribute of each key field; the key's property is named as the field.
        /// LastModified is the directory's own modifyTimeStamp and is never written.
        /// </summary>
        private static readonly Dictionary<DrasaVioKey.Fields, string> KeyAttributes = new Dictionary<DrasaVioKey.Fields, string>
        {
            { DrasaVioKey.Fields.AesKey, "melvatorDrasaVioAesKey" },
            { DrasaVioKey.Fields.OtpCounter, "melvatorDrasaVioOtpCounter" },
            { DrasaVioKey.Fields.Username, ATT_USERNAME },
            { DrasaVioKey.Fields.Domain, ATT_DOMAIN },
            { DrasaVioKey.Fields.Timestamp, "melvatorDrasaVioTimestamp" },
            { DrasaVioKey.Fields.PublicId, ATT_PUBLIC_ID },
            { DrasaVioKey.Fields.SecretId, "melvatorDrasaVioSecretId" },
            { DrasaVioKey.Fields.PublicIdReadable, "melvatorDrasaVioPublicIdReadable" },
            { DrasaVioKey.Fields.ChallengeSecret, "melvatorDrasaVioChallengeSecret" },
            { DrasaVioKey.Fields.SerialNumber, "melvatorDrasaVioSerialNumber" },
            { DrasaVioKey.Fields.OathSecret, "melvatorDrasaVioOathSecret" },
            { DrasaVioKey.Fields.OathInterval, "melvatorDrasaVioOathInterval" },
            { DrasaVioKey.Fields.OathDrift, "melvatorDrasaVioOathDrift" },
            { DrasaVioKey.Fields.DescriptiveID, "melvatorDrasaVioDescriptiveID" },
            { DrasaVioKey.Fields.CounterUpdateTimestamp, "melvatorDrasaVioCounterUpdateTimeStamp" },
            { DrasaVioKey.Fields.TokenType, "melvatorDrasaVioTokenType" },
            { DrasaVioKey.Fields.LastValidOtp, "melvatorDrasaVioLastValidOtp" },
            { DrasaVioKey.Fields.LastModified, ATT_MODIFY_TIMESTAMP },
            { DrasaVioKey.Fields.TokenAlgorithm, "melvatorDrasaVioTokenAlgorithm" },
            { DrasaVioKey.Fields.LastReplayOpenSourceSymbolic, "melvatorDrasaVioLastReplayOpenSource" },
            { DrasaVioKey.Fields.LastReplayOpenSourceIP, "melvatorDrasaVioLastReplayOpenSourceIP" },
        };

        private readonly List<IDirectoryEntry> partitions = new List<IDirectoryEntry>();
        private Dictionary<string, IDirectoryEntry> readContainers;
        private Dictionary<string, IDirectoryEntry> writeContainers;

        public ActiveDirectoryDataStoreConfiguration Config { get; set; }

        public void Configure(IConfiguration config)
        {
            this.Config = new ActiveDirectoryDataStoreConfiguration(config);
        }

        /// <summary>
        /// Binds to the partition and finds its six containers. A wrong account, an unreachable
        /// server or a missing partition or container throws.
        /// </summary>
        public void Connect()
        {
            readContainers = OpenContainers(Config.DomainControllerName);
            writeContainers = Config.WriteableDomainControllerName == Config.DomainControllerName
                ? readContainers : OpenContainers(Config.WriteableDomainControllerName);
        }

        /// <summary>
        /// Closes the connections and undoes the configuration's LDAP hooks.
        /// </summary>
        public void Dispose()
        {
            foreach (IDirectoryEntry partition in partitions)
                partition.Dispose();
            partitions.Clear();
            DisposeUtil.SafeDispose(Config);
        }

        private DirectoryEntry Open(string server, string distinguishedName)
        {
            AuthenticationTypes authentication = AuthenticationTypes.Secure;
            if (Config.Sealing)
                authentication |= AuthenticationTypes.Sealing;
            if (Config.SSL)
                authentication |= AuthenticationTypes.SecureSocketsLayer;
            return new DirectoryEntry("LDAP://" + server + "/" + distinguishedName,
                Config.DomainControllerUsername, Config.DomainControllerPassword, authentication);
        }

        private Dictionary<string, IDirectoryEntry> OpenContainers(string server)
        {
            IDirectoryEntry partition = new DirectoryEntryWrapper(Open(server, Config.PartitionName), true);
            partitions.Add(partition);
            var containers = new Dictionary<string, IDirectoryEntry>();
            foreach (string name in CONTAINERS)
            {
                containers[name] = partition.Children.Find("CN=" + name);
                if (containers[name] == null)
                    throw new DataStoreException(String.Format("The partition {0} has no container {1}.", Config.PartitionName, name));
            }
            return containers;
        }

        private IDirectoryEntry Find(string container, string name, bool write)
        {
            return (write ? writeContainers : readContainers)[container].Children.Find("CN=" + name);
        }

        private IDirectoryEntry Add(string container, string name, string schemaClassName)
        {
            return writeContainers[container].Children.Add("CN=" + name, schemaClassName);
        }

        private void Remove(string container, IDirectoryEntry entry)
        {
            writeContainers[container].Children.Remove(entry);
        }

        /// <summary>
        /// The container's entries, each with just these attributes loaded.
        /// </summary>
        private IEnumerable<IDirectoryEntry> Entries(string container, params string[] attributes)
        {
            foreach (IDirectoryEntry entry in readContainers[container].Children)
            {
                entry.RefreshCache(attributes);
                yield return entry;
            }
        }

        private IList<string> Names(string container)
        {
            List<string> names = new List<string>();
            foreach (IDirectoryEntry entry in readContainers[container].Children)
                names.Add(NameOf(entry));
            return names;
        }

        /// <summary>
        /// The value of the entry's RDN, e.g. the public ID of CN=&lt;public ID&gt;.
        /// </summary>
        private static string NameOf(IDirectoryEntry entry)
        {
            return entry.Name.Substring(entry.Name.IndexOf('=') + 1);
        }

        /// <summary>
        /// Hashes and PINs are named by user and domain.
        /// </summary>
        private static string UserName(string username, string domain)
        {
            return username + "@" + domain;
        }

        private static object FirstValue(IDirectoryEntry entry, string attribute)
        {
            foreach (object value in entry.Properties[attribute])
                return value;
            return null;
        }

        /// <summary>
        /// Replaces the attribute's values; an empty string, which LDAP cannot hold, removes it.
        /// An attribute the entry lacks is not touched (Mono fails to add an entry that names an
        /// attribute without values).
        /// </summary>
        private static void SetValue(IDirectoryEntry entry, string attribute, string value)
        {
            if (entry.Properties.Contains(attribute))
                entry.Properties[attribute].Clear();
            if (!String.IsNullOrEmpty(value))
                entry.Properties[attribute].Add(value);
        }

        /// <summary>
        /// Values go to the directory as text (Mono's client sends nothing else): numbers and
        /// enums as invariant decimals, times as UTC GeneralizedTime, addresses as the hex of
        /// their bytes.
        /// </summary>
        private static string ToDirectory(object value)
        {
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyyMMddHHmmss'.0Z'", CultureInfo.InvariantCulture);
            if (value is IPAddress)
                return Hex.Encode(((IPAddress)value).GetAddressBytes());
            if (value is Enum)
                value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The property value of a directory value as ToDirectory writes it (ADSI gives times and
        /// numbers typed, Mono as text); a missing value is null (DateTime.MinValue for a time).
        /// </summary>
        private static object FromDirectory(object value, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
                return null;
            if (underlying == typeof(DateTime))
                return value is DateTime ? value : DateTime.ParseExact((string)value,
                    new[] { "yyyyMMddHHmmss.FFFFFFF'Z'", "yyyyMMddHHmmss'Z'" }, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            if (underlying == typeof(IPAddress))
                return new IPAddress(Hex.Decode((string)value));
            if (underlying.IsEnum)
                return Enum.ToObject(underlying, Convert.ToInt32(value, CultureInfo.InvariantCulture));
            return Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
        }

        private static DrasaVioKey ReadKey(IDirectoryEntry entry, DrasaVioKey.Fields requestedFields)
        {
            List<string> attributes = new List<string>();
            foreach (KeyValuePair<DrasaVioKey.Fields, string> field in KeyAttributes)
            {
                if ((requestedFields & field.Key) == field.Key)
                    attributes.Add(field.Value);
            }
            entry.RefreshCache(attributes.ToArray());

            DrasaVioKey key = new DrasaVioKey();
            key.RequestedFields = requestedFields;
            foreach (KeyValuePair<DrasaVioKey.Fields, string> field in KeyAttributes)
            {
                if ((requestedFields & field.Key) == field.Key)
                {
                    PropertyInfo property = typeof(DrasaVioKey).GetProperty(field.Key.ToString());
                    property.SetValue(key, FromDirectory(FirstValue(entry, field.Value), property.PropertyType), null);
                }
            }
            return key;
        }

        /// <summary>
        /// Writes the requested fields; a null value removes the attribute. The public ID is the
        /// entry's name and is not rewritten.
        /// </summary>
        private static void WriteKey(IDirectoryEntry entry, DrasaVioKey data, DrasaVioKey.Fields fieldsToStore)
        {
            foreach (KeyValuePair<DrasaVioKey.Fields, string> field in KeyAttributes)
            {
                if ((fieldsToStore & field.Key) == field.Key &&
                    field.Key != DrasaVioKey.Fields.PublicId && field.Key != DrasaVioKey.Fields.LastModified)
                {
                    SetValue(entry, field.Value, ToDirectory(typeof(DrasaVioKey).GetProperty(field.Key.ToString()).GetValue(data, null)));
                }
            }
        }

        #region Keys

        /// <summary>
        /// An existing public ID fails with the directory's "already exists" error.
        /// </summary>
        public void CreateDrasaVioKey(string publicId, DrasaVioKey dataToStore, DrasaVioKey.Fields fieldsToStore)
        {
            IDirectoryEntry entry = Add(KEYS, publicId, KEY_CLASS);
            entry.Properties[ATT_PUBLIC_ID].Add(publicId);
            WriteKey(entry, dataToStore, fieldsToStore);
            entry.CommitChanges();
        }

        public void CreateDrasaVioKey(string publicId, DrasaVioKey keyToStore, DrasaVioKey.Fields fieldsToStore, ref IDisposable handle)
        {
            DrasaVioKeyListing.Start(ref handle);
            CreateDrasaVioKey(publicId, keyToStore, fieldsToStore);
        }

        /// <summary>
        /// Null for an unknown public ID. Only the requested fields are read.
        /// </summary>
        public DrasaVioKey RetrieveDrasaVioKey(string publicId, DrasaVioKey.Fields requestedFields)
        {
            IDirectoryEntry entry = Find(KEYS, publicId, false);
            return entry == null ? null : ReadKey(entry, requestedFields);
        }

        /// <summary>
        /// As RetrieveDrasaVioKey, unless the handle was disposed (OperationCanceledException).
        /// </summary>
        public DrasaVioKey RetrieveDrasaVioKey(string publicId, DrasaVioKey.Fields requestedFields, ref IDisposable handle)
        {
            DrasaVioKeyListing.Start(ref handle);
            return RetrieveDrasaVioKey(publicId, requestedFields);
        }

        /// <summary>
        /// The keys of the user, matched ignoring case; a null or empty domain matches every
        /// domain. Returned keys also carry Username and Domain.
        /// </summary>
        public IList<DrasaVioKey> RetrieveDrasaVioKeys(string username, string domain, DrasaVioKey.Fields requestedFields)
        {
            requestedFields |= DrasaVioKey.Fields.Username | DrasaVioKey.Fields.Domain;
            List<DrasaVioKey> keys = new List<DrasaVioKey>();
            foreach (IDirectoryEntry entry in readContainers[KEYS].Children)
            {
                DrasaVioKey key = ReadKey(entry, requestedFields);
                if (String.Compare(username, key.Username, StringComparison.CurrentCultureIgnoreCase) == 0 &&
                    (String.IsNullOrEmpty(domain) || String.Compare(domain, key.Domain, StringComparison.CurrentCultureIgnoreCase) == 0))
                {
                    keys.Add(key);
                }
            }
            return keys;
        }

        /// <summary>
        /// The management program's listing: the keys DrasaVioKeyListing keeps, in its order.
        /// Returned keys also carry PublicId, TokenType and the searched and sorted fields.
        /// Disposing the handle makes the call throw OperationCanceledException before the next
        /// key is read.
        /// </summary>
        public IList<DrasaVioKey> RetrieveDrasaVioKeys(string search, DrasaVioKey.Fields searchProperty, DrasaVioKey.Fields sortProperty, bool sortAscending, DrasaVioKey.Fields requestedFields, bool includeRecovery, bool includeNull, ref IDisposable handle)
        {
            DrasaVioKeyListing call = DrasaVioKeyListing.Start(ref handle);
            requestedFields |= DrasaVioKeyListing.FieldsToRead(searchProperty, sortProperty);
            List<DrasaVioKey> keys = new List<DrasaVioKey>();
            foreach (IDirectoryEntry entry in readContainers[KEYS].Children)
            {
                call.ThrowIfCancelled();
                DrasaVioKey key = ReadKey(entry, requestedFields);
                if (DrasaVioKeyListing.Keeps(key, search, searchProperty, includeRecovery, includeNull))
                    keys.Add(key);
            }
            DrasaVioKeyListing.Sort(keys, sortProperty, sortAscending);
            return keys;
        }

        public uint CountDrasaVioKeys(string search, DrasaVioKey.Fields searchProperty, DrasaVioKey.Fields requestedFields, bool includeRecovery, bool includeNull, ref IDisposable handle)
        {
            return (uint)RetrieveDrasaVioKeys(search, searchProperty, DrasaVioKey.Fields.None, true, requestedFields, includeRecovery, includeNull, ref handle).Count;
        }

        /// <summary>
        /// Throws DataStoreException when the public ID has no key.
        /// </summary>
        public void StoreDrasaVioKey(string publicId, DrasaVioKey dataToStore, DrasaVioKey.Fields fieldsToStore)
        {
            IDirectoryEntry entry = Find(KEYS, publicId, true);
            if (entry == null)
                throw new DataStoreException("Public ID does not exist in data store: " + publicId);
            WriteKey(entry, dataToStore, fieldsToStore);
            entry.CommitChanges();
        }

        public void RemoveDrasaVioKey(string publicId)
        {
            IDirectoryEntry entry = Find(KEYS, publicId, true);
            if (entry == null)
                throw new DataStoreException(String.Format("Could not remove data for ID: {0}:", publicId));
            Remove(KEYS, entry);
        }

        public IList<string> ListDrasaVioKeys()
        {
            return Names(KEYS);
        }

        public int CountDrasaVioUsers()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Settings

        private void CreateSetting(string container, DrasaVioSetting setting)
        {
            IDirectoryEntry entry = Add(container, setting.Name, SETTING_CLASS);
            SetValue(entry, ATT_SETTING_VALUE, setting.Value);
            entry.CommitChanges();
        }

        /// <summary>
        /// Null for an unknown name; an empty value (stored as no value) reads as "".
        /// </summary>
        private DrasaVioSetting RetrieveSetting(string container, string name)
        {
            IDirectoryEntry entry = Find(container, name, false);
            if (entry == null)
                return null;
            entry.RefreshCache(new[] { ATT_SETTING_VALUE });
            return new DrasaVioSetting(name, (string)FirstValue(entry, ATT_SETTING_VALUE) ?? "");
        }

        private void StoreSetting(string container, DrasaVioSetting setting)
        {
            IDirectoryEntry entry = Find(container, setting.Name, true);
            if (entry == null)
                throw new DataStoreException(String.Format("Could not store setting because it does not exist: {0}", setting.Name));
            SetValue(entry, ATT_SETTING_VALUE, setting.Value);
            entry.CommitChanges();
        }

        /// <summary>
        /// The highest change number of the container's entries: Active Directory's uSNChanged
        /// (this server's own count), or where a directory has none (OpenLDAP) the time of its
        /// entryCSN in Unix seconds, which fits the 32 bits a member's settings cache reads it with.
        /// </summary>
        private long GetLocalCommitNumber(string container)
        {
            long number = 0;
            foreach (IDirectoryEntry entry in Entries(container, "uSNChanged", "entryCSN"))
            {
                object usn = FirstValue(entry, "uSNChanged");
                number = Math.Max(number, usn == null
                    ? DateTimeHelper.ToUnixTimestamp(DateTime.ParseExact(((string)FirstValue(entry, "entryCSN")).Substring(0, 21), "yyyyMMddHHmmss.ffffff",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal))
                    : LargeInteger(usn));
            }
            return number;
        }

        /// <summary>
        /// ADSI gives a large integer as an IADsLargeInteger object.
        /// </summary>
        private static long LargeInteger(object value)
        {
            if (!System.Runtime.InteropServices.Marshal.IsComObject(value))
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            Type type = value.GetType();
            int high = (int)type.InvokeMember("HighPart", BindingFlags.GetProperty, null, value, null);
            int low = (int)type.InvokeMember("LowPart", BindingFlags.GetProperty, null, value, null);
            return ((long)high << 32) | (uint)low;
        }

        public void CreateSetting(DrasaVioSetting setting)
        {
            CreateSetting(SETTINGS, setting);
        }

        public DrasaVioSetting RetrieveSetting(string name)
        {
            return RetrieveSetting(SETTINGS, name);
        }

        public void StoreSetting(DrasaVioSetting setting)
        {
            StoreSetting(SETTINGS, setting);
        }

        public IList<string> ListSettings()
        {
            return Names(SETTINGS);
        }

        /// <summary>
        /// SHA-256 (hex) of every setting's name and value, in ordinal order of the names, so it
        /// changes whenever a setting does.
        /// </summary>
        public string GetSettingsRevisionHash()
        {
            SortedDictionary<string, string> settings = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (IDirectoryEntry entry in Entries(SETTINGS, ATT_SETTING_VALUE))
                settings[NameOf(entry)] = (string)FirstValue(entry, ATT_SETTING_VALUE) ?? "";

            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, string> setting in settings)
                text.Append(setting.Key).Append('\0').Append(setting.Value).Append('\0');
            using (SHA256 sha = SHA256.Create())
            {
                return Hex.Encode(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
            }
        }

        public long GetSettingsLocalCommitNumber()
        {
            return GetLocalCommitNumber(SETTINGS);
        }

        public void CreateSecureSetting(DrasaVioSetting setting)
        {
            CreateSetting(SECURE_SETTINGS, setting);
        }

        public DrasaVioSetting RetrieveSecureSetting(string name)
        {
            return RetrieveSetting(SECURE_SETTINGS, name);
        }

        public void StoreSecureSetting(DrasaVioSetting setting)
        {
            StoreSetting(SECURE_SETTINGS, setting);
        }

        public IList<string> ListSecureSettings()
        {
            return Names(SECURE_SETTINGS);
        }

        public long GetSecureSettingsLocalCommitNumber()
        {
            return GetLocalCommitNumber(SECURE_SETTINGS);
        }

        #endregion

        #region Hashes

        /// <summary>
        /// Creates the user's hash, or replaces it.
        /// </summary>
        public void CreateHash(DrasaVioHash hash)
        {
            IDirectoryEntry entry = Find(HASHES, UserName(hash.Username, hash.Domain), true);
            if (entry == null)
            {
                entry = Add(HASHES, UserName(hash.Username, hash.Domain), HASH_CLASS);
                SetValue(entry, ATT_USERNAME, hash.Username);
                SetValue(entry, ATT_DOMAIN, hash.Domain);
            }
            SetValue(entry, ATT_PASSWORD_HASH, hash.PasswordHash);
            entry.CommitChanges();
        }

        /// <summary>
        /// Null when the username or domain is null or the user has no hash.
        /// </summary>
        public DrasaVioHash RetrieveHash(string username, string domain)
        {
            if (username == null || domain == null)
                return null;
            IDirectoryEntry entry = Find(HASHES, UserName(username, domain), false);
            if (entry == null)
                return null;
            entry.RefreshCache(new[] { ATT_PASSWORD_HASH });
            return new DrasaVioHash { Username = username, Domain = domain, PasswordHash = (string)FirstValue(entry, ATT_PASSWORD_HASH) };
        }

        public void StoreHash(DrasaVioHash hash)
        {
            CreateHash(hash);
        }

        public void RemoveHash(string username, string domain)
        {
            IDirectoryEntry entry = Find(HASHES, UserName(username, domain), true);
            if (entry != null)
                Remove(HASHES, entry);
        }

        /// <summary>
        /// The usernames with a hash, by domain.
        /// </summary>
        public IDictionary<string, IList<string>> ListHashes()
        {
            IDictionary<string, IList<string>> hashes = new Dictionary<string, IList<string>>();
            foreach (IDirectoryEntry entry in Entries(HASHES, ATT_USERNAME, ATT_DOMAIN))
            {
                string domain = (string)FirstValue(entry, ATT_DOMAIN);
                if (!hashes.ContainsKey(domain))
                    hashes[domain] = new List<string>();
                hashes[domain].Add((string)FirstValue(entry, ATT_USERNAME));
            }
            return hashes;
        }

        #endregion

        #region Workstation data

        public void SetDpapiKeysForUser2(string domain, string username, string commonChallenge, IList<KeyValuePair<string, string>> serialNumbersAndResponses, IList<KeyValuePair<string, string>> publicIDHashesAndResponses)
        {
            throw new NotImplementedException();
        }

        public DrasaVioDpapiKey RetrieveDpapiKey(string serialNumberOrHash)
        {
            throw new NotImplementedException();
        }

        public IList<string> ListDpapiKeys()
        {
            throw new NotImplementedException();
        }

        public IList<string> ListDpapiKeys(string domain, string username)
        {
            throw new NotImplementedException();
        }

        public void CacheKeyMapping(string publicIdHash, string domain, string username)
        {
            throw new NotImplementedException();
        }

        public DrasaVioKey RetrieveCachedKeyMapping(string publicIdHash)
        {
            throw new NotImplementedException();
        }

        public void CacheUPNMapping(string upn, string domain, string username)
        {
            throw new NotImplementedException();
        }

        public bool RetrieveCachedUPNMapping(string upn, out string domain, out string username)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Computers

        private static DrasaVioComputer ReadComputer(IDirectoryEntry entry)
        {
            DrasaVioComputer computer = new DrasaVioComputer();
            computer.ComputerName = NameOf(entry);
            computer.LastModified = (DateTime)FromDirectory(FirstValue(entry, ATT_MODIFY_TIMESTAMP), typeof(DateTime));
            foreach (object address in entry.Properties[ATT_IP_ADDRESS])
                computer.IPAddresses.Add(Hex.Decode((string)address));
            return computer;
        }

        private static void WriteAddresses(IDirectoryEntry entry, DrasaVioComputer computer)
        {
            if (entry.Properties.Contains(ATT_IP_ADDRESS))
                entry.Properties[ATT_IP_ADDRESS].Clear();
            foreach (byte[] address in computer.IPAddresses)
                entry.Properties[ATT_IP_ADDRESS].Add(Hex.Encode(address));
        }

        public void CreateComputer(DrasaVioComputer computer)
        {
            IDirectoryEntry entry = Add(COMPUTERS, computer.ComputerName, COMPUTER_CLASS);
            WriteAddresses(entry, computer);
            entry.CommitChanges();
        }

        /// <summary>
        /// Null for an unknown name. LastModified is the directory's modifyTimeStamp.
        /// </summary>
        public DrasaVioComputer RetrieveComputer(string computername)
        {
            IDirectoryEntry entry = Find(COMPUTERS, computername, false);
            if (entry == null)
                return null;
            entry.RefreshCache(new[] { ATT_IP_ADDRESS, ATT_MODIFY_TIMESTAMP });
            return ReadComputer(entry);
        }

        /// <summary>
        /// The computers that have this address (its raw bytes).
        /// </summary>
        public IList<DrasaVioComputer> RetrieveComputers(byte[] ipaddress)
        {
            List<DrasaVioComputer> computers = new List<DrasaVioComputer>();
            foreach (IDirectoryEntry entry in Entries(COMPUTERS, ATT_IP_ADDRESS, ATT_MODIFY_TIMESTAMP))
            {
                DrasaVioComputer computer = ReadComputer(entry);
                if (computer.IPAddresses.Contains(ipaddress))
                    computers.Add(computer);
            }
            return computers;
        }

        /// <summary>
        /// Replaces the computer's addresses; throws DataStoreException for an unknown name.
        /// </summary>
        public void StoreComputer(DrasaVioComputer computer)
        {
            IDirectoryEntry entry = Find(COMPUTERS, computer.ComputerName, true);
            if (entry == null)
                throw new DataStoreException(String.Format("Computer does not exist in data store: {0}", computer.ComputerName));
            WriteAddresses(entry, computer);
            entry.CommitChanges();
        }

        public void RemoveComputer(string computername)
        {
            IDirectoryEntry entry = Find(COMPUTERS, computername, true);
            if (entry != null)
                Remove(COMPUTERS, entry);
        }

        public IList<string> ListComputers()
        {
            return Names(COMPUTERS);
        }

        #endregion

        #region Bootstrap

        /// <summary>
        /// Makes the user a member of the group whose SID the BootstrapGroup setting holds. Both
        /// are looked up in the domain that holds the partition, the user by account name. False
        /// when there is no such setting, group or user.
        /// </summary>
        public bool AddUserToBootstrap(string username, string domain)
        {
            DrasaVioSetting setting = RetrieveSetting(BOOTSTRAP_GROUP);
            SecurityIdentifier groupSid = setting == null ? null : StringUtil.StringSidToSid(setting.Value);
            if (groupSid == null)
                return false;

            string domainName = Config.PartitionName.Substring(Config.PartitionName.IndexOf(',') + 1);
            using (IDirectoryEntry domainEntry = new DirectoryEntryWrapper(Open(Config.WriteableDomainControllerName, domainName), true))
            {
                string groupRelativeName = null, userDN = null;
                DirectorySearcher searcher = new DirectorySearcher(((DirectoryEntryWrapper)domainEntry).Entry,
                    String.Format("(|(&(objectClass=group)(objectSid={0}))(&(objectClass=user)(sAMAccountName={1})))",
                        groupSid.Value, StringUtil.LDAPEscapeSearchAttribute(username)),
                    new[] { "objectClass" });
                try
                {
                    foreach (SearchResult result in searcher.FindAll())
                    {
                        // The DN from the result's LDAP://server/DN; the group's name relative to the domain.
                        string dn = result.Path.Substring(result.Path.IndexOf('/', "LDAP://".Length) + 1);
                        if (result.Properties["objectClass"].Contains("group"))
                            groupRelativeName = dn.Substring(0, dn.Length - domainName.Length - 1);
                        else
                            userDN = dn;
                    }
                }
                finally
                {
                    DisposeUtil.SafeDispose(searcher);
                }
                if (groupRelativeName == null || userDN == null)
                    return false;

                IDirectoryEntry group = domainEntry.Children.Find(groupRelativeName);
                foreach (object member in group.Properties["member"])
                {
                    if (String.Equals((string)member, userDN, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                group.Properties["member"].Add(userDN);
                group.CommitChanges();
                return true;
            }
        }

        #endregion

        #region User PINs

        private void WritePin(IDirectoryEntry entry, DrasaVioUserPin userPin)
        {
            SetValue(entry, ATT_PIN_HASH, userPin.Hash);
            SetValue(entry, ATT_PIN_LENGTH, ToDirectory(userPin.Length));
            entry.CommitChanges();
        }

        public void CreateUserPin(DrasaVioUserPin userPin)
        {
            IDirectoryEntry entry = Add(USER_PINS, UserName(userPin.Username, userPin.Domain), USER_PIN_CLASS);
            SetValue(entry, ATT_USERNAME, userPin.Username);
            SetValue(entry, ATT_DOMAIN, userPin.Domain);
            WritePin(entry, userPin);
        }

        /// <summary>
        /// Null when the user has no PIN.
        /// </summary>
        public DrasaVioUserPin RetrieveUserPin(string domain, string username)
        {
            IDirectoryEntry entry = Find(USER_PINS, UserName(username, domain), false);
            if (entry == null)
                return null;
            entry.RefreshCache(new[] { ATT_PIN_HASH, ATT_PIN_LENGTH });
            return new DrasaVioUserPin
            {
                Domain = domain,
                Username = username,
                Hash = (string)FirstValue(entry, ATT_PIN_HASH),
                Length = (int?)FromDirectory(FirstValue(entry, ATT_PIN_LENGTH), typeof(int?)),
            };
        }

        /// <summary>
        /// Throws DataStoreException when the user has no PIN.
        /// </summary>
        public void StoreUserPin(DrasaVioUserPin userPin)
        {
            IDirectoryEntry entry = Find(USER_PINS, UserName(userPin.Username, userPin.Domain), true);
            if (entry == null)
                throw new DataStoreException(String.Format("User PIN does not exist in data store: {0}\\{1}", userPin.Domain, userPin.Username));
            WritePin(entry, userPin);
        }

        public void RemoveUserPin(string domain, string username)
        {
            IDirectoryEntry entry = Find(USER_PINS, UserName(username, domain), true);
            if (entry != null)
                Remove(USER_PINS, entry);
        }

        /// <summary>
        /// The PINs' names, user@domain.
        /// </summary>
        public IList<string> ListUserPins()
        {
            return Names(USER_PINS);
        }

        #endregion
    }
}
