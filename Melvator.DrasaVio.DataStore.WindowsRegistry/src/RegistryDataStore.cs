using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Principal;
using Microsoft.Win32;
using Melvator.DrasaVio.AccessControl;
using Melvator.DrasaVio;
using Melvator.YubiAuth;
using Melvator.Util;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Globalization;
using System.Text;

namespace Melvator.DrasaVio.DataStore.WindowsRegistry
{
    /// <summary>
    /// Implements IDataStore on the registry, and IDisposable because it owns six open RegistryKey
    /// handles that must be closed.
    /// </summary>
    public class RegistryDataStore : IDataStore, IDisposable
    {
        /// <summary>
        /// Default paths, relative to the base key, one per storage area; the parameterless
        /// constructor opens them under HKEY_LOCAL_MACHINE, so it needs rights to create or open
        /// keys there.
        /// </summary>
        public const string KEY_PATH = @"Software\TelviVan\DrasaVio\LocalAuthenticationData";
        public const string HASH_PATH = @"Software\TelviVan\DrasaVio\LocalAuthenticationHashes";
        public const string SETTINGS_PATH = @"Software\TelviVan\DrasaVio\Settings";
        public const string DPAPI_PATH = @"Software\TelviVan\DrasaVio\DpapiKeys";
        public const string CACHE_KEY_MAPPING_PATH = @"Software\TelviVan\DrasaVio\CacheKeyMapping";
        public const string UPN_MAPPING_PATH = @"Software\TelviVan\DrasaVio\CachedUPNs";

        /// <summary>
        /// Handles opened in the constructor with ReadWriteSubTree; every public member reads or
        /// writes through one of these, so they must stay open for the life of the store.
        /// </summary>
        private RegistryKey storeKey;
        private RegistryKey hashKey;
        private RegistryKey settingsKey;
        private RegistryKey dpapiKey;
        private RegistryKey cacheKeyMapping;
        private RegistryKey upnMapping;

        /// <summary>
        /// Uses the default paths under HKEY_LOCAL_MACHINE.
        /// </summary>
        public RegistryDataStore()
            : this(Registry.LocalMachine, KEY_PATH, HASH_PATH, SETTINGS_PATH, DPAPI_PATH, CACHE_KEY_MAPPING_PATH, UPN_MAPPING_PATH)
        {
        }

        /// <summary>
        /// Opens or creates each relative path below baseKey; a key already present is opened
        /// rather than replaced, so existing records survive a restart. Four of the six keys are
        /// given RegistryAccessControl.GetSecureRegistrySecurity when newly created.
        /// </summary>
        public RegistryDataStore(RegistryKey baseKey, string keyPath, string hashPath, string settingsPath, string dpapiPath, string cacheKeyMappingPath, string upnMappingPath)
        {
            // ReadWriteSubTree makes this handle, and subkeys opened through it, writable without
            // a new access check on each open, which StoreDrasaVioKey and the hash and mapping
            // writers rely on.
            this.storeKey = baseKey.CreateSubKey(
                keyPath,
                RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryAccessControl.GetSecureRegistrySecurity());
            this.hashKey = baseKey.CreateSubKey(
                hashPath,
                RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryAccessControl.GetSecureRegistrySecurity());
            this.settingsKey = baseKey.CreateSubKey(
                settingsPath,
                RegistryKeyPermissionCheck.ReadWriteSubTree);
            this.dpapiKey = baseKey.CreateSubKey(
                dpapiPath,
                RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryAccessControl.GetSecureRegistrySecurity());
            this.cacheKeyMapping = baseKey.CreateSubKey(
                cacheKeyMappingPath,
                RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryAccessControl.GetSecureRegistrySecurity());
            this.upnMapping = baseKey.CreateSubKey(
                upnMappingPath,
                RegistryKeyPermissionCheck.ReadWriteSubTree);

            // CreateSubKey applies the given security only when it actually creates the key, so an
            // existing key keeps its old ACL. Reapplying it here locks down keys left by earlier
            // runs too. The settings and UPN keys get no explicit security and keep whatever they
            // inherit. A host without registry ACLs (Mono) throws PlatformNotSupportedException,
            // and its keys stay as created.
            try
            {
                this.storeKey.SetAccessControl(RegistryAccessControl.GetSecureRegistrySecurity());
                this.hashKey.SetAccessControl(RegistryAccessControl.GetSecureRegistrySecurity());
                this.dpapiKey.SetAccessControl(RegistryAccessControl.GetSecureRegistrySecurity());
                this.cacheKeyMapping.SetAccessControl(RegistryAccessControl.GetSecureRegistrySecurity());
            }
            catch (PlatformNotSupportedException)
            {
            }
        }

        #region Lifecycle

        ~RegistryDataStore()
        {
            // Always ensure that Dispose has been called.
            this.Dispose();
        }

        #endregion
        #region IDataStore Members

        /// <summary>
        /// Nothing to open here because the constructor already holds every handle, so calling
        /// Connect once, many times or not at all changes nothing.
        /// </summary>
        public void Connect()
        {
            // No need for any initial data store connection.
        }

        /// <summary>
        /// Closes each registry handle through DisposeUtil.SafeDispose; afterwards the store cannot
        /// be used, since every other member works through these handles.
        /// </summary>
        public void Dispose()
        {
            DisposeUtil.SafeDispose(storeKey);
            storeKey = null;
            DisposeUtil.SafeDispose(hashKey);
            hashKey = null;
            DisposeUtil.SafeDispose(settingsKey);
            settingsKey = null;
            DisposeUtil.SafeDispose(dpapiKey);
            dpapiKey = null;
            DisposeUtil.SafeDispose(cacheKeyMapping);
            DisposeUtil.SafeDispose(upnMapping);
        }

        /// <summary>
        /// CreateSubKey also opens an existing key, so creating an existing public ID does not fail
        /// and just overwrites the requested fields. The handle is closed at once because
        /// StoreDrasaVioKey reopens the key writable.
        /// </summary>
        public void CreateDrasaVioKey(string publicId, DrasaVioKey dataToStore, DrasaVioKey.Fields fieldsToStore)
        {
            // Create the key and then store the data by calling Update.
            storeKey.CreateSubKey(publicId).Close();

            // Writes only the fields named in fieldsToStore; other values already under the key
            // stay as they were.
            StoreDrasaVioKey(publicId, dataToStore, fieldsToStore);
        }

        /// <summary>
        /// Returns null when no subkey named publicId exists; otherwise a new object with only the
        /// requested fields filled. A missing string or number value leaves its property null,
        /// while a missing CounterUpdateTimestamp becomes DateTime.MinValue (see
        /// ConvertToDateTime).
        /// </summary>
        public DrasaVioKey RetrieveDrasaVioKey(string publicId, DrasaVioKey.Fields requestedFields)
        {
            // Opened read-only; the using block closes the subkey handle before the result is
            // returned.
            using (RegistryKey publicIdKey = storeKey.OpenSubKey(publicId, false))
            {
                if (publicIdKey == null)
                    return null;

                DrasaVioKey data = new DrasaVioKey();
                // ForEachSetFlag picks the values to read from RequestedFields, and the property
                // stays set on the returned object.
                data.RequestedFields = requestedFields;

                ForEachSetFlag(data, publicIdKey, isReading: true);

                return data;
            }
        }

        /// <summary>
        /// Scans every stored public ID and keeps records whose Username matches ignoring case
        /// under the current culture; a null or empty domain matches any domain. Each record is
        /// opened and read, so the cost grows with the number of stored IDs.
        /// </summary>
        public IList<DrasaVioKey> RetrieveDrasaVioKeys(string username, string domain, DrasaVioKey.Fields requestedFields)
        {
            List<DrasaVioKey> keys = new List<DrasaVioKey>();

            // Username and Domain are always read because the filter below compares them, so the
            // returned keys carry both even when the caller did not ask for them.
            requestedFields |= DrasaVioKey.Fields.Username | DrasaVioKey.Fields.Domain;
            IList<string> publicIds = ListDrasaVioKeys();
            foreach (string publicId in publicIds)
            {
                DrasaVioKey key = RetrieveDrasaVioKey(publicId, requestedFields);
                // String.Compare orders null before any string and treats two nulls as equal, so a
                // record with no Username value matches only a null username.
                if (String.Compare(username, key.Username, StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    if (domain == null || domain == "" ||
                        String.Compare(domain, key.Domain, StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        keys.Add(key);
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// The subkey must exist already (CreateDrasaVioKey makes it); it is opened writable, and
        /// for each flag in fieldsToStore one value is written or deleted.
        /// </summary>
        public void StoreDrasaVioKey(string publicId, DrasaVioKey dataToStore, DrasaVioKey.Fields fieldsToStore)
        {
            using (RegistryKey publicIdKey = storeKey.OpenSubKey(publicId, true))
            {
                if (publicIdKey == null)
                    throw new DataStoreException("Public ID does not exist in data store: " + publicId);

                // Overwrites the caller's RequestedFields with fieldsToStore because
                // ForEachSetFlag selects fields from that property; the object keeps the new value
                // after the call.
                dataToStore.RequestedFields = fieldsToStore;
                ForEachSetFlag(dataToStore, publicIdKey, isReading: false);
            }
        }

        public void RemoveDrasaVioKey(string publicId)
        {
            try
            {
                // With throwOnMissingSubKey set, an unknown ID throws ArgumentException, which is
                // rewrapped below. A subkey that has child subkeys makes DeleteSubKey throw
                // InvalidOperationException instead, and that passes through unwrapped.
                storeKey.DeleteSubKey(publicId, true);
            }
            catch (ArgumentException ex)
            {
                throw new DataStoreException(String.Format("Could not remove data for ID: {0}:", publicId), ex);
            }
        }

        /// <summary>
        /// Public IDs are the subkey names directly below the store key, in the order the registry
        /// returns them.
        /// </summary>
        public IList<string> ListDrasaVioKeys()
        {
            return new List<string>(storeKey.GetSubKeyNames());
        }

        /// <summary>
        /// Fails if a value with this name already exists; StoreSetting is the counterpart and
        /// requires the value to exist, so a caller must choose between them.
        /// </summary>
        public void CreateSetting(DrasaVioSetting setting)
        {
            if (settingsKey.GetValue(setting.Name) != null)
                throw new DataStoreException(String.Format("Could not create setting because it" +
                                                           " already exists: {0}", setting.Name));

            // Written as REG_SZ, which RetrieveSetting reads back with its 'as string' cast.
            settingsKey.SetValue(setting.Name, setting.Value, RegistryValueKind.String);
        }

        public DrasaVioSetting RetrieveSetting(string name)
        {
            // The 'as string' cast makes a value of any non-string kind, such as a DWORD written
            // by another tool, read as missing.
            string settingVal = settingsKey.GetValue(name) as string;
            if (settingVal == null)
                return null; // Setting does not exist.

            return new DrasaVioSetting(name, settingVal);
        }

        public void StoreSetting(DrasaVioSetting setting)
        {
            if (settingsKey.GetValue(setting.Name) == null)
                throw new DataStoreException(String.Format("Could not store setting because it" +
                                                           " does not exist: {0}", setting.Name));

            settingsKey.SetValue(setting.Name, setting.Value, RegistryValueKind.String);
        }

        /// <summary>
        /// Names of every value under the settings key, including RevisionNumber when present.
        /// </summary>
        public IList<string> ListSettings()
        {
            return new List<string>(settingsKey.GetValueNames());
        }

        public void CreateSecureSetting(DrasaVioSetting setting)
        {
            throw new NotImplementedException();
        }

        public DrasaVioSetting RetrieveSecureSetting(string name)
        {
            throw new NotImplementedException();
        }

        public void StoreSecureSetting(DrasaVioSetting setting)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns an empty list rather than throwing, so a caller that enumerates secure settings
        /// simply sees none.
        /// </summary>
        public IList<string> ListSecureSettings()
        {
            return new List<string>();
        }

        public void CreateHash(DrasaVioHash hash)
        {
            using (RegistryKey key = CreateHashKey(hash.Username, hash.Domain))
            {

                // RetrieveHash reads this value back with 'as string', so only a string value
                // comes back as PasswordHash.
                key.SetValue("Hash", hash.PasswordHash);
            }
        }

        public DrasaVioHash RetrieveHash(string username, string domain)
        {
            if (username == null || domain == null)
                return null;
            DrasaVioHash hash = null;
            using (RegistryKey key = OpenHashKey(username, domain))
            {
                if (key != null)
                {
                    hash = new DrasaVioHash();
                    hash.Username = username;
                    hash.Domain = domain;
                    hash.PasswordHash = key.GetValue("Hash") as string;
                }
            }
            return hash;
        }
        public void StoreHash(DrasaVioHash hash)
        {
            CreateHash(hash);
        }

        /// <summary>
        /// Checks for the key first because DeleteSubKeyTree throws when the key is missing. Only
        /// the user's subkey is removed, so a domain left with no users keeps its subkey and
        /// ListHashes reports it with an empty list.
        /// </summary>
        public void RemoveHash(string username, string domain)
        {
            string keyPath = ConstructHashKeyPath(username, domain);
            bool exists;
            using (RegistryKey key = hashKey.OpenSubKey(keyPath, false))
            {
                exists = key != null;
            }

            if (exists)
                hashKey.DeleteSubKeyTree(keyPath);
        }

        /// <summary>
        /// Builds a domain-to-usernames map from the two-level hash tree; for example, keys
        /// CORP\alice and CORP\bob give one entry CORP with the list alice, bob.
        /// </summary>
        public IDictionary<string, IList<string>> ListHashes()
        {
            IDictionary<string, IList<string>> hashes = new Dictionary<string, IList<string>>();

            foreach (string domainName in hashKey.GetSubKeyNames())
            {
                using (RegistryKey domainKey = hashKey.OpenSubKey(domainName))
                {
                    IList<string> domainUsernames = new List<string>();
                    hashes[domainName] = domainUsernames;

                    foreach (string username in domainKey.GetSubKeyNames())
                    {
                        domainUsernames.Add(username);
                    }
                }
            }
            return hashes;
        }

        /// <summary>
        /// Enum.GetValues returns every Fields member, combinations included. The three combined
        /// members are skipped, so each single field is read or written once under its own name.
        /// </summary>
        private void ForEachSetFlag(DrasaVioKey data, RegistryKey key, bool isReading)
        {
            foreach (DrasaVioKey.Fields field in Enum.GetValues(typeof(DrasaVioKey.Fields)))
            {
                // Ignore combined values.
                if (field == DrasaVioKey.Fields.None ||
                    field == (DrasaVioKey.Fields.All & ~(DrasaVioKey.Fields.SecretId | DrasaVioKey.Fields.PublicIdReadable)) ||
                    field == DrasaVioKey.Fields.All)
                    continue;

                // A member passes only when all its bits are requested. Example: with
                // RequestedFields = Username | Domain, only Username and Domain reach the reader
                // or writer, and every other field is left untouched.
                if ((data.RequestedFields & field) == field)
                {
                    if (isReading)
                        SetDataValueFromRegistry(data, field, key);
                    else
                        StoreDataValueToRegistry(data, field, key);
                }
            }
        }

        /// <summary>
        /// Reads the value named after the field and converts it to the property's type: text with
        /// Convert.ToString, numbers and enums with Convert.ToInt32, and the counter timestamp with
        /// ConvertToDateTime.
        /// </summary>
        private void SetDataValueFromRegistry(DrasaVioKey data, DrasaVioKey.Fields field, RegistryKey key)
        {
            // Read the value.
            object value = GetValue(field, key);
            switch (field)
            {
                case DrasaVioKey.Fields.AesKey:
                    data.AesKey = ConvertToStringOrNull(value);
                    break;
                case DrasaVioKey.Fields.Domain:
                    data.Domain = ConvertToStringOrNull(value);
                    break;
                case DrasaVioKey.Fields.OathSecret:
                    data.OathSecret = ConvertToStringOrNull(value);
                    break;
                case DrasaVioKey.Fields.OathInterval:
                    data.OathInterval = ConvertToInt32OrNull(value);
                    break;
                case DrasaVioKey.Fields.OathDrift:
                    data.OathDrift = ConvertToInt32OrNull(value);
                    break;
                case DrasaVioKey.Fields.OtpCounter:
                    data.OtpCounter = ConvertToInt32OrNull(value);
                    break;
                case DrasaVioKey.Fields.PublicId:
                    // The public ID is taken from the key's own name, not from a value: the text
                    // after its last backslash.
                    data.PublicId = key.Name.Substring(key.Name.LastIndexOf('\\') + 1);
                    break;
                case DrasaVioKey.Fields.PublicIdReadable:
                    data.PublicIdReadable = ConvertToStringOrNull(value);
                    break;
                case DrasaVioKey.Fields.SecretId:
                    data.SecretId = ConvertToStringOrNull(value);
                    break;
                case DrasaVioKey.Fields.Timestamp:
                    data.Timestamp = ConvertToInt32OrNull(value);
                    break;
                case DrasaVioKey.Fields.Username:
                    data.Username = ConvertToStringOrNull(value);
                    break;
                case DrasaVioKey.Fields.ChallengeSecret:
                    data.ChallengeSecret = ConvertToStringOrNull(value);
                    break;
                case DrasaVioKey.Fields.SerialNumber:
                    data.SerialNumber = ConvertToInt32OrNull(value);
                    break;
                case DrasaVioKey.Fields.DescriptiveID:
                    data.DescriptiveID = ConvertToStringOrNull(value);
                    break;
                case DrasaVioKey.Fields.CounterUpdateTimestamp:
                    data.CounterUpdateTimestamp = ConvertToDateTime(value);
                    break;
                case DrasaVioKey.Fields.LastValidOtp:
                    data.LastValidOtp = ConvertToStringOrNull(value);
                    break;
                case DrasaVioKey.Fields.TokenType:
                    // Goes through int? so a missing value gives a null TokenType; a stored number
                    // that no enum member defines is still assigned as that number.
                    data.TokenType = ConvertToInt32OrNull(value) == null ? null : (DrasaVioKey.TokenTypes?)ConvertToInt32OrNull(value);
                    break;
                case DrasaVioKey.Fields.TokenAlgorithm:
                    data.TokenAlgorithm = ConvertToInt32OrNull(value) == null ? null : (DrasaVioKey.TokenAlgorithmType?)ConvertToInt32OrNull(value);
                    break;
                case DrasaVioKey.Fields.LastReplayOpenSourceSymbolic:
                    data.LastReplayOpenSourceSymbolic = ConvertToStringOrNull(value);
                    break;
                case DrasaVioKey.Fields.LastReplayOpenSourceIP:
                    var hex = ConvertToStringOrNull(value);
                    // The address comes back from the hex text that StoreDataValueToRegistry
                    // writes. Four decoded bytes give an IPv4 address and sixteen give IPv6, while
                    // an empty or missing value gives null.
                    data.LastReplayOpenSourceIP = string.IsNullOrEmpty(hex) ? null : new IPAddress(Hex.Decode(hex));
                    break;
            }
        }

        /// <summary>
        /// Picks the property for the field and boxes it; SetValue then infers the registry kind,
        /// writing strings as REG_SZ and ints as DWORD. A null property ends in DeleteValue below,
        /// so clearing a property and storing it removes the value.
        /// </summary>
        private void StoreDataValueToRegistry(DrasaVioKey data, DrasaVioKey.Fields field, RegistryKey key)
        {
            object value = null;

            switch (field)
            {
                case DrasaVioKey.Fields.AesKey:
                    value = data.AesKey;
                    break;
                case DrasaVioKey.Fields.Domain:
                    value = data.Domain;
                    break;
                case DrasaVioKey.Fields.OathSecret:
                    value = data.OathSecret;
                    break;
                case DrasaVioKey.Fields.OathInterval:
                    // A null int? boxes to null and so removes the value. A set value is stored
                    // as a DWORD.
                    value = data.OathInterval;
                    break;
                case DrasaVioKey.Fields.OathDrift:
                    value = data.OathDrift;
                    break;
                case DrasaVioKey.Fields.OtpCounter:
                    value = data.OtpCounter;
                    break;
                case DrasaVioKey.Fields.PublicId:
                    value = null; // PublicID cannot be overwritten as it is encoded in the path.
                    break;
                case DrasaVioKey.Fields.PublicIdReadable:
                    value = data.PublicIdReadable;
                    break;
                case DrasaVioKey.Fields.SecretId:
                    value = data.SecretId;
                    break;
                case DrasaVioKey.Fields.Timestamp:
                    value = data.Timestamp;
                    break;
                case DrasaVioKey.Fields.Username:
                    value = data.Username;
                    break;
                case DrasaVioKey.Fields.ChallengeSecret:
                    value = data.ChallengeSecret;
                    break;
                case DrasaVioKey.Fields.SerialNumber:
                    value = data.SerialNumber;
                    break;
                case DrasaVioKey.Fields.DescriptiveID:
                    value = data.DescriptiveID;
                    break;
                case DrasaVioKey.Fields.CounterUpdateTimestamp:
                    // CounterUpdateTimestamp is a non-nullable DateTime, so it is always written
                    // and never deleted. The invariant text carries no time zone and whole seconds
                    // only, and ConvertToDateTime reads it back as UTC.
                    value = data.CounterUpdateTimestamp.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case DrasaVioKey.Fields.LastValidOtp:
                    value = data.LastValidOtp;
                    break;
                case DrasaVioKey.Fields.TokenType:
                    // The enum is stored as its int so that ConvertToInt32OrNull can read it back;
                    // a null TokenType leaves value null, and the stored value is deleted.
                    if (data.TokenType.HasValue)
                        value = (int)data.TokenType.Value;
                    break;
                case DrasaVioKey.Fields.TokenAlgorithm:
                    if (data.TokenAlgorithm.HasValue)
                        value = (int)data.TokenAlgorithm.Value;
                    break;
                case DrasaVioKey.Fields.LastReplayOpenSourceSymbolic:
                    value = data.LastReplayOpenSourceSymbolic;
                    break;
                case DrasaVioKey.Fields.LastReplayOpenSourceIP:
                    value = data.LastReplayOpenSourceIP == null ? null : Hex.Encode(data.LastReplayOpenSourceIP.GetAddressBytes());
                    break;
            }

            // A null value removes the field's registry value (e.g. Username and Domain when a
            // key is unassigned). The value name is the enum member name, so renaming a Fields
            // member orphans data already stored under the old name.
            if (value != null)
                key.SetValue(field.ToString(), value);
            else if (field != DrasaVioKey.Fields.PublicId)
                key.DeleteValue(field.ToString(), false);
        }

        private string ConvertToStringOrNull(object value)
        {
            // Convert.ToString also accepts a DWORD, so a field written as a number still reads
            // back as its digits.
            return value == null ? null : Convert.ToString(value);
        }

        /// <summary>
        /// Convert.ToInt32 takes a DWORD as is and parses a numeric REG_SZ such as "30";
        /// non-numeric text throws FormatException, and a number beyond the Int32 range throws
        /// OverflowException, neither caught here.
        /// </summary>
        private int? ConvertToInt32OrNull(object value)
        {
            return value == null ? null : (int?)Convert.ToInt32(value);
        }

        private uint? ConvertToUInt32OrNull(object value)
        {
            return value == null ? null : (uint?)Convert.ToUInt32(value);
        }

        /// <summary>
        /// Never throws. It first parses the stored text as invariant UTC, then tries
        /// Convert.ToDateTime, and finally falls back to DateTime.MinValue. A missing value fails
        /// the first parse, and Convert.ToDateTime of null returns MinValue, so a record without
        /// the value reads as DateTime.MinValue.
        /// </summary>
        private DateTime ConvertToDateTime(object value)
        {
            try
            {
                // AssumeUniversal treats the zone-less text as UTC, and AdjustToUniversal returns
                // it with Kind set to Utc. A non-string value fails the cast here and falls
                // through to the next try.
                return DateTime.Parse((string)value, System.Globalization.CultureInfo.InvariantCulture,
                                      System.Globalization.DateTimeStyles.AdjustToUniversal |
                                      System.Globalization.DateTimeStyles.AssumeUniversal);
            }
            catch
            {
                try
                {
                    return Convert.ToDateTime(value);
                }
                catch (Exception)
                {
                    return DateTime.MinValue;
                }
            }
        }

        private object GetValue(DrasaVioKey.Fields field, RegistryKey key)
        {
            // DoNotExpandEnvironmentNames returns REG_EXPAND_SZ text exactly as stored, so a value
            // containing percent signs is not rewritten on read; a missing value returns the null
            // default.
            return key.GetValue(field.ToString(), null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        private string ConstructHashKeyPath(string username, string domain)
        {
            // Example: domain CORP and username alice give CORP\alice, a two-level path under the
            // hash key, which ListHashes walks as domain, then user.
            return domain + @"\" + username;
        }

        private RegistryKey CreateHashKey(string username, string domain)
        {
            return hashKey.CreateSubKey(ConstructHashKeyPath(username, domain));
        }

        private RegistryKey OpenHashKey(string username, string domain)
        {
            return hashKey.OpenSubKey(ConstructHashKeyPath(username, domain));
        }

        /// <summary>
        /// Each Create helper opens or makes the named subkey and each Open helper opens it
        /// read-only, returning null when it is missing; in both cases the caller disposes the
        /// handle.
        /// </summary>
        private RegistryKey CreateDpapiKey(string serialNumberOrHash)
        {
            return dpapiKey.CreateSubKey(serialNumberOrHash);
        }

        private RegistryKey OpenDpapiKey(string serialNumberOrHash)
        {
            return dpapiKey.OpenSubKey(serialNumberOrHash);
        }

        private RegistryKey CreateCacheKey(string publicIdHash)
        {
            return cacheKeyMapping.CreateSubKey(publicIdHash);
        }

        private RegistryKey OpenCacheKey(string publicIdHash)
        {
            return cacheKeyMapping.OpenSubKey(publicIdHash);
        }

        /// <summary>
        /// The UPN is used as the subkey name as given; a backslash in it would create nested keys
        /// rather than one entry.
        /// </summary>
        private RegistryKey CreateUPNKey(string upn)
        {
            return upnMapping.CreateSubKey(upn);
        }

        private RegistryKey OpenUPNKey(string upn)
        {
            return upnMapping.OpenSubKey(upn);
        }

        /// <summary>
        /// Replaces every challenge-response entry for one user. Entries whose stored Domain and
        /// Username match ignoring case are deleted as whole trees, then one subkey per serial
        /// number and one per public-ID hash is written with the shared challenge and its own
        /// response. Both lists write to the same key, so a name in both ends with the second
        /// list's response.
        /// </summary>
        public void SetDpapiKeysForUser2(string domain, string username, string commonChallenge, IList<KeyValuePair<string, string>> serialNumbersAndResponses, IList<KeyValuePair<string, string>> publicIDHashesAndResponses)
        {
            // Delete any keys that exist for username.
            foreach (string key in ListDpapiKeys())
            {
                DrasaVioDpapiKey user = RetrieveDpapiKey(key);
                // Both sides are lowercased with the current culture before comparing, so
                // CORP\Alice and corp\alice count as the same user.
                if (user.Domain.ToLower() == domain.ToLower() &&
                    user.Username.ToLower() == username.ToLower())
                {
                    // Deleting the whole subkey also removes any EncryptedKey value on it; the
                    // writes below never set EncryptedKey again.
                    dpapiKey.DeleteSubKeyTree(key);
                }
            }

            // A null list is skipped, so passing null for both lists only removes the user's
            // existing entries.
            if (serialNumbersAndResponses != null)
            {
                foreach (KeyValuePair<string, string> kvp in serialNumbersAndResponses)
                {
                    using (RegistryKey serialNumberKey = CreateDpapiKey(kvp.Key))
                    {
                        if (serialNumberKey != null)
                        {
                            serialNumberKey.SetValue("Domain", domain);
                            serialNumberKey.SetValue("Username", username);
                            serialNumberKey.SetValue("Challenge", commonChallenge);
                            serialNumberKey.SetValue("Response", kvp.Value);
                        }
                    }
                }
            }

            if (publicIDHashesAndResponses != null)
            {
                foreach (KeyValuePair<string, string> kvp in publicIDHashesAndResponses)
                {
                    using (RegistryKey publicIdHashKey = CreateDpapiKey(kvp.Key))
                    {
                        if (publicIdHashKey != null)
                        {
                            publicIdHashKey.SetValue("Domain", domain);
                            publicIdHashKey.SetValue("Username", username);
                            publicIdHashKey.SetValue("Challenge", commonChallenge);
                            publicIdHashKey.SetValue("Response", kvp.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no subkey has this name. Any value that is absent or not a string
        /// reads as null, for example EncryptedKey on entries written by SetDpapiKeysForUser2.
        /// </summary>
        public DrasaVioDpapiKey RetrieveDpapiKey(string serialNumberOrHash)
        {
            DrasaVioDpapiKey key = null;
            using (RegistryKey serialKey = OpenDpapiKey(serialNumberOrHash))
            {
                if (serialKey != null)
                {
                    key = new DrasaVioDpapiKey();
                    key.Domain = serialKey.GetValue("Domain") as string;
                    key.Username = serialKey.GetValue("Username") as string;
                    key.Challenge = serialKey.GetValue("Challenge") as string;
                    key.EncryptedKey = serialKey.GetValue("EncryptedKey") as string;
                    key.Response = serialKey.GetValue("Response") as string;
                }
            }
            return key;
        }

        public IList<string> ListDpapiKeys()
        {
            return new List<string>(dpapiKey.GetSubKeyNames());
        }

        /// <summary>
        /// Returns the matching subkey names (serial numbers or hashes), not the entries
        /// themselves. Username must match ignoring case, and a null or empty domain matches every
        /// domain. Each entry is opened and read, so the cost grows with their number.
        /// </summary>
        public IList<string> ListDpapiKeys(string domain, string username)
        {
            bool filterByDomain = domain != null && domain != "";
            string domainLower = null;
            if (filterByDomain)
            {
                domainLower = domain.ToLower();
            }
            string usernameLower = username.ToLower();
            IList<string> dpapiKeys = ListDpapiKeys();
            IList<string> filteredKeys = new List<string>();
            foreach (string key in dpapiKeys)
            {
                DrasaVioDpapiKey dKey = RetrieveDpapiKey(key);
                if (usernameLower == dKey.Username.ToLower())
                {
                    if (!filterByDomain || domainLower == dKey.Domain.ToLower())
                    {
                        filteredKeys.Add(key);
                    }
                }
            }
            return filteredKeys;
        }

        /// <summary>
        /// Creates or overwrites the entry for publicIdHash, so the most recent call for a hash
        /// wins.
        /// </summary>
        public void CacheKeyMapping(string publicIdHash, string domain, string username)
        {
            using (RegistryKey key = CreateCacheKey(publicIdHash))
            {
                if (key != null)
                {
                    key.SetValue("Domain", domain);
                    key.SetValue("Username", username);
                }
            }
        }

        /// <summary>
        /// Returns a DrasaVioKey with only Domain and Username set, or null when the hash has no
        /// entry.
        /// </summary>
        public DrasaVioKey RetrieveCachedKeyMapping(string publicIdHash)
        {
            DrasaVioKey key = null;
            using (RegistryKey map = OpenCacheKey(publicIdHash))
            {
                if (map != null)
                {
                    key = new DrasaVioKey();
                    key.Domain = map.GetValue("Domain") as string;
                    key.Username = map.GetValue("Username") as string;
                }
            }
            return key;
        }

        public void CacheUPNMapping(string upn, string domain, string username)
        {
            using (RegistryKey key = CreateUPNKey(upn))
            {
                if (key != null)
                {
                    key.SetValue("Domain", domain);
                    key.SetValue("Username", username);
                }
            }
        }

        /// <summary>
        /// An unknown UPN returns false and sets both out values to String.Empty. A known one
        /// returns true even if a value is missing, in which case that value comes back null.
        /// </summary>
        public bool RetrieveCachedUPNMapping(string upn, out string domain, out string username)
        {
            using (RegistryKey map = OpenUPNKey(upn))
            {
                if (map != null)
                {
                    domain = map.GetValue("Domain") as string;
                    username = map.GetValue("Username") as string;
                    return true;
                }
            }
            domain = username = String.Empty;
            return false;
        }

        #region Computer

        public void CreateComputer(DrasaVioComputer computer)
        {
            throw new NotImplementedException();
        }

        public DrasaVioComputer RetrieveComputer(string computername)
        {
            throw new NotImplementedException();
        }

        public IList<DrasaVioComputer> RetrieveComputers(byte[] ipaddress)
        {
            throw new NotImplementedException();
        }

        public void StoreComputer(DrasaVioComputer computer)
        {
            throw new NotImplementedException();
        }

        public void RemoveComputer(string computername)
        {
            throw new NotImplementedException();
        }

        public IList<string> ListComputers()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Bootstrap

        public bool AddUserToBootstrap(string username, string domain)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region UserPin

        public void CreateUserPin(DrasaVioUserPin userPin)
        {
            throw new NotImplementedException();
        }

        public DrasaVioUserPin RetrieveUserPin(string domain, string username)
        {
            throw new NotImplementedException();
        }

        public void StoreUserPin(DrasaVioUserPin userPin)
        {
            throw new NotImplementedException();
        }

        public void RemoveUserPin(string domain, string username)
        {
            throw new NotImplementedException();
        }

        public IList<string> ListUserPins()
        {
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// As RetrieveDrasaVioKey, unless the handle was disposed (OperationCanceledException).
        /// </summary>
        public DrasaVioKey RetrieveDrasaVioKey(string publicId, DrasaVioKey.Fields requestedFields, ref IDisposable handle)
        {
            DrasaVioKeyListing.Start(ref handle);
            return RetrieveDrasaVioKey(publicId, requestedFields);
        }

        /// <summary>
        /// Runs the full listing with sort field None, so every record is read and filtered just to
        /// count; the list count is then cast to uint.
        /// </summary>
        public uint CountDrasaVioKeys(string search, DrasaVioKey.Fields searchProperty, DrasaVioKey.Fields requestedFields, bool includeRecovery, bool includeNull, ref IDisposable handle)
        {
            return (uint)RetrieveDrasaVioKeys(search, searchProperty, DrasaVioKey.Fields.None, true, requestedFields, includeRecovery, includeNull, ref handle).Count;
        }

        /// <summary>
        /// The management program's listing: this store's keys that DrasaVioKeyListing keeps, in
        /// its order. Returned keys also carry PublicId, TokenType and the searched and sorted
        /// fields. Disposing the handle makes the call throw OperationCanceledException before
        /// the next key is read.
        /// </summary>
        public IList<DrasaVioKey> RetrieveDrasaVioKeys(string search, DrasaVioKey.Fields searchProperty, DrasaVioKey.Fields sortProperty, bool sortAscending, DrasaVioKey.Fields requestedFields, bool includeRecovery, bool includeNull, ref IDisposable handle)
        {
            // Start binds the caller's handle to this call, and ThrowIfCancelled below checks it
            // once per record.
            DrasaVioKeyListing call = DrasaVioKeyListing.Start(ref handle);
            // Adds the fields that search and sort need, so Keeps and Sort see those properties
            // even when the caller did not request them.
            requestedFields |= DrasaVioKeyListing.FieldsToRead(searchProperty, sortProperty);
            List<DrasaVioKey> keys = new List<DrasaVioKey>();
            foreach (string publicId in ListDrasaVioKeys())
            {
                call.ThrowIfCancelled();
                DrasaVioKey key = RetrieveDrasaVioKey(publicId, requestedFields);
                // A null key appears when a record is removed between listing the names and
                // reading it, and it is skipped.
                if (key != null && DrasaVioKeyListing.Keeps(key, search, searchProperty, includeRecovery, includeNull))
                    keys.Add(key);
            }
            // Sorting happens once, after every record has been read and filtered.
            DrasaVioKeyListing.Sort(keys, sortProperty, sortAscending);
            return keys;
        }

        public void CreateDrasaVioKey(string publicId, DrasaVioKey keyToStore, DrasaVioKey.Fields fieldsToStore, ref IDisposable handle)
        {
            throw new NotImplementedException();
        }

        public int CountDrasaVioUsers()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// SHA-256 (hex) of every setting's name and value, in ordinal order of the names, so it
        /// changes whenever a setting does.
        /// </summary>
        public string GetSettingsRevisionHash()
        {
            List<string> names = new List<string>(ListSettings());
            // Ordinal sorting makes the hash independent of the order in which GetValueNames
            // returns names.
            names.Sort(StringComparer.Ordinal);
            StringBuilder text = new StringBuilder();
            foreach (string name in names)
                text.Append(name).Append('\0').Append(Convert.ToString(settingsKey.GetValue(name), CultureInfo.InvariantCulture)).Append('\0');

            using (SHA256 sha = SHA256.Create())
            {
                return Hex.Encode(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
            }
        }

        /// <summary>
        /// The settings' own RevisionNumber, or 0 when it is missing or not a number.
        /// </summary>
        public long GetSettingsLocalCommitNumber()
        {
            long number;
            DrasaVioSetting revision = RetrieveSetting("RevisionNumber");
            // Example: RevisionNumber "42" gives 42, while "abc" or a missing setting gives 0.
            // Int64.TryParse also accepts surrounding spaces and a leading sign.
            return revision != null && Int64.TryParse(revision.Value, out number) ? number : 0;
        }

        public long GetSecureSettingsLocalCommitNumber()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
