/*
 * Exercises RegistryDataStore directly against the registry: key records, listing with search,
 * sort and cancellation, settings with their revision hash, password hashes, DPAPI keys, and the
 * key and UPN mapping caches. Each test instance gets its own GUID-named subtree under HKLM, opens
 * a store over six subkeys of it, and deletes the whole subtree after disposing the store. The
 * registry location is fixed once per process through MONO_REGISTRY_PATH before any store is
 * opened. Several tests read the raw registry values to pin the stored layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.WindowsRegistry;
using Microsoft.Win32;
using Xunit;
using F = Melvator.DrasaVio.DataStore.DrasaVioKey.Fields;

namespace Security.Tests.RegistryStore
{
    /// <summary>
    /// Each test opens the store over its own subkeys of HKLM, which Mono keeps under a temporary
    /// MONO_REGISTRY_PATH (set here unless the test process already has one).
    /// </summary>
    public sealed class RegistryDataStoreTests : IDisposable
    {
        /// <summary>
        /// A static initializer, so the variable is set once, before the first constructor touches
        /// the registry; asserting it in the constructor forces that initialisation.
        /// </summary>
        static readonly bool RegistryPathSet = SetRegistryPath();
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh GUID subtree.
        /// </summary>
        readonly string basePath = @"Software\RegistryStoreTests\" + Guid.NewGuid().ToString("N");
        readonly RegistryDataStore store;

        static bool SetRegistryPath()
        {
            // An existing setting is kept; otherwise a fresh temporary directory is used.
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                    Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N")));
            return true;
        }

        public RegistryDataStoreTests()
        {
            Assert.True(RegistryPathSet);
            store = new RegistryDataStore(Registry.LocalMachine, basePath + @"\Keys", basePath + @"\Hashes",
                basePath + @"\Settings", basePath + @"\Dpapi", basePath + @"\KeyMap", basePath + @"\Upn");
        }

        public void Dispose()
        {
            // The store is disposed before its subtree is deleted.
            store.Dispose();
            Registry.LocalMachine.DeleteSubKeyTree(basePath, false);
        }

        DrasaVioKey Key(string user, string domain, DrasaVioKey.TokenTypes? type = null, int? serial = null)
        {
            // Every key carries the AesKey 00ff, so tests can see that fields they did not touch
            // survive.
            return new DrasaVioKey { Username = user, Domain = domain, TokenType = type, SerialNumber = serial, AesKey = "00ff" };
        }

        void Create(string pid, DrasaVioKey key)
        {
            // Writes only these five fields. The public id is never written as a value; it is the
            // name of the key's subkey.
            store.CreateDrasaVioKey(pid, key, F.Username | F.Domain | F.TokenType | F.SerialNumber | F.AesKey);
        }

        [Fact]
        public void KeyIsCreatedRetrievedStoredListedAndRemoved()
        {
            Create("0a1b", Key("alice", "CORP", DrasaVioKey.TokenTypes.Local));
            Create("0c2d", Key("bob", "CORP"));

            // Retrieval fills only the requested fields, so Domain and TokenType stay null
            // although they are stored, while PublicId comes from the subkey name.
            DrasaVioKey k = store.RetrieveDrasaVioKey("0a1b", F.PublicId | F.Username);
            Assert.Equal("0a1b", k.PublicId);
            Assert.Equal("alice", k.Username);
            Assert.Null(k.Domain);
            Assert.Null(k.TokenType);

            k.Username = "carol";
            k.OtpCounter = 0x0503;
            // Only Username and OtpCounter are written; the next full read shows that the stored
            // domain and token type were left as they were.
            store.StoreDrasaVioKey("0a1b", k, F.Username | F.OtpCounter);
            k = store.RetrieveDrasaVioKey("0a1b", F.All);
            Assert.Equal(new object[] { "carol", "CORP", 0x0503, DrasaVioKey.TokenTypes.Local },
                new object[] { k.Username, k.Domain, k.OtpCounter, k.TokenType });

            // Lookup by owner ignores the case of both the username and the domain.
            Assert.Equal(new[] { "0a1b" }, store.RetrieveDrasaVioKeys("CAROL", "corp", F.PublicId).Select(x => x.PublicId));
            // The listing order is not fixed, so it is sorted before comparing.
            Assert.Equal(new[] { "0a1b", "0c2d" }, store.ListDrasaVioKeys().OrderBy(x => x));

            store.RemoveDrasaVioKey("0a1b");
            Assert.Null(store.RetrieveDrasaVioKey("0a1b", F.All));
            Assert.Equal(new[] { "0c2d" }, store.ListDrasaVioKeys());
        }

        [Fact]
        public void UnknownPublicIdIsNullAndCannotBeStoredOrRemoved()
        {
            Assert.Null(store.RetrieveDrasaVioKey("beef", F.All));
            // Storing and removing need an existing record and throw DataStoreException otherwise,
            // while retrieval simply returns null.
            Assert.Throws<DataStoreException>(() => store.StoreDrasaVioKey("beef", Key("a", "b"), F.Username));
            Assert.Throws<DataStoreException>(() => store.RemoveDrasaVioKey("beef"));
        }

        [Fact]
        public void UnassigningRemovesUsernameAndDomain()
        {
            Create("0a1b", Key("alice", "CORP"));
            // As the reassign wizard's "Unassign key" stores it.
            store.StoreDrasaVioKey("0a1b", new DrasaVioKey { PublicId = "0a1b" }, F.Username | F.Domain);

            DrasaVioKey k = store.RetrieveDrasaVioKey("0a1b", F.All);
            Assert.Null(k.Username);
            Assert.Null(k.Domain);
            Assert.Equal("00ff", k.AesKey);
        }

        /// <summary>A key with a value in every field a store keeps (the registry and the directory store).</summary>
        internal static DrasaVioKey KeyWithEveryField()
        {
            return new DrasaVioKey
            {
                AesKey = "aa", Username = "u", Domain = "d", OtpCounter = 7, Timestamp = 8, SecretId = "bb",
                PublicIdReadable = "cc", ChallengeSecret = "dd", SerialNumber = 9, OathSecret = "ee", OathInterval = 30,
                OathDrift = -1, DescriptiveID = "desc", CounterUpdateTimestamp = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc),
                TokenType = DrasaVioKey.TokenTypes.RecoveryOath, LastValidOtp = "123456",
                TokenAlgorithm = DrasaVioKey.TokenAlgorithmType.OATHSHA256, LastReplayOpenSourceSymbolic = "host",
                LastReplayOpenSourceIP = IPAddress.Parse("10.1.2.3"),
            };
        }

        [Fact]
        public void EveryFieldRoundTripsUnderTheSwitchesValueName()
        {
            DrasaVioKey key = KeyWithEveryField();
            store.CreateDrasaVioKey("0a1b", key, F.All);

            using (RegistryKey raw = Registry.LocalMachine.OpenSubKey(basePath + @"\Keys\0a1b"))
            {
                // The value names are exactly the field names, compared in ordinal order; PublicId
                // has no value of its own.
                Assert.Equal(new[] { "AesKey", "ChallengeSecret", "CounterUpdateTimestamp", "DescriptiveID", "Domain",
                    "LastReplayOpenSourceIP", "LastReplayOpenSourceSymbolic", "LastValidOtp", "OathDrift", "OathInterval",
                    "OathSecret", "OtpCounter", "PublicIdReadable", "SecretId", "SerialNumber", "Timestamp", "TokenAlgorithm",
                    "TokenType", "Username" }, raw.GetValueNames().OrderBy(n => n, StringComparer.Ordinal));
                // An IP address is stored as the lowercase hex of its address bytes.
                Assert.Equal("0a010203", raw.GetValue("LastReplayOpenSourceIP"));
            }

            DrasaVioKey k = store.RetrieveDrasaVioKey("0a1b", F.All);
            // Every property except RequestedFields and LastModified must read back equal.
            // PublicId is unset on the original, so the subkey name is what must come back for it.
            foreach (var p in typeof(DrasaVioKey).GetProperties().Where(p => p.Name != "RequestedFields" && p.Name != "LastModified"))
                Assert.True(Equals(p.GetValue(key) ?? "0a1b", p.GetValue(k)), p.Name);
        }

        [Fact]
        public void ServiceMasksSelectTheFieldsTheirCodePathsUse()
        {
            // Each literal must equal the named combination of flags, so renumbering any Fields
            // member breaks this test; the three replay-tracking fields are part of most of the
            // masks.
            F replay = F.CounterUpdateTimestamp | F.LastReplayOpenSourceSymbolic | F.LastReplayOpenSourceIP;
            Assert.Equal((F)1622047, F.AesKey | F.OtpCounter | F.Username | F.Domain | F.Timestamp | F.TokenType | replay);
            Assert.Equal((F)1965102, F.OtpCounter | F.Username | F.Domain | F.PublicId | F.OathSecret | F.OathInterval | F.OathDrift
                | F.DescriptiveID | F.TokenType | F.LastValidOtp | F.TokenAlgorithm | replay);
            Assert.Equal((F)1622018, F.OtpCounter | F.TokenType | replay);
            Assert.Equal((F)1691650, F.OtpCounter | F.OathDrift | F.TokenType | F.LastValidOtp | replay);
            Assert.Equal((F)40972, F.Username | F.Domain | F.DescriptiveID | F.TokenType);
            Assert.Equal((F)1687552, F.TokenType | F.LastValidOtp | replay);
            Assert.Equal((F)0xC0, F.SecretId | F.PublicIdReadable);
            // MFA is every field except SecretId and PublicIdReadable.
            Assert.Equal(F.MFA, F.All & ~(F)0xC0);
        }

        void CreateListingKeys()
        {
            // Serials run 3, 1, 2, 4 against public ids 0001 to 0004; 0003 has no owner, domain or
            // type, and 0004 is a recovery token.
            Create("0001", Key("carol", "CORP", DrasaVioKey.TokenTypes.Yubikey, 3));
            Create("0002", Key("alice", "LAB", DrasaVioKey.TokenTypes.Oath, 1));
            Create("0003", Key(null, null, null, 2));
            Create("0004", Key("alice", "CORP", DrasaVioKey.TokenTypes.RecoveryOath, 4));
        }

        /// <summary>
        /// Checks that CountDrasaVioKeys agrees with the number of keys retrieved for the same
        /// filter, with both calls sharing one handle that starts null. The public ids are returned
        /// in the store's order.
        /// </summary>
        string[] List(string search, F searchProperty, F sort = F.SerialNumber, bool ascending = true, bool recovery = false, bool nulls = false)
        {
            IDisposable handle = null;
            var keys = store.RetrieveDrasaVioKeys(search, searchProperty, sort, ascending, F.Username, recovery, nulls, ref handle);
            Assert.Equal((uint)keys.Count, store.CountDrasaVioKeys(search, searchProperty, F.Username, recovery, nulls, ref handle));
            return keys.Select(k => k.PublicId).ToArray();
        }

        [Fact]
        public void ListingFiltersAsTheManagementProgramAsks()
        {
            CreateListingKeys();
            // Without the recovery flag, the recovery token 0004 is left out; sorted by serial
            // ascending, serials 1, 2, 3 give 0002, 0003, 0001.
            Assert.Equal(new[] { "0002", "0003", "0001" }, List(null, F.None));
            Assert.Equal(new[] { "0002", "0003", "0001", "0004" }, List(null, F.None, recovery: true));
            Assert.Equal(new[] { "0002", "0001" }, List(null, F.Username));                   // assigned
            Assert.Equal(new[] { "0003" }, List(null, F.Username, nulls: true));              // unassigned
            // Searching is a case-insensitive substring match: LIC matches the username of 0002,
            // and 0004 would match too but is a recovery token.
            Assert.Equal(new[] { "0002" }, List("LIC", F.Username));
            Assert.Equal(new[] { "0002", "0004" }, List("ali", F.Username, recovery: true));
            // With nulls set, keys with no value in the searched field are included, so 0003
            // appears beside the LAB key.
            Assert.Equal(new[] { "0002", "0003" }, List("lab", F.Domain, nulls: true));
            Assert.Equal(new[] { "0002", "0001" }, List("o", ~F.None));                       // any field: LAB, CORP
            // A search over all fields also matches the public id.
            Assert.Equal(new[] { "0003" }, List("0003", ~F.None));
        }

        [Fact]
        public void ListingSortsBothWaysWithNullsFirstAscending()
        {
            CreateListingKeys();
            // Sorting by username ascending puts the unowned 0003 first; descending reverses the
            // whole list and puts it last.
            Assert.Equal(new[] { "0003", "0002", "0004", "0001" }, List(null, F.None, F.Username, recovery: true));
            Assert.Equal(new[] { "0001", "0004", "0002", "0003" }, List(null, F.None, F.Username, false, recovery: true));
            // Serial descending gives 3, 2, 1.
            Assert.Equal(new[] { "0001", "0003", "0002" }, List(null, F.None, F.SerialNumber, false));
            Assert.Equal(new[] { "0003", "0001", "0002" }, List(null, F.None, F.KeyType));
        }

        [Fact]
        public void DisposedHandleCancelsListingAndRetrieval()
        {
            CreateListingKeys();
            IDisposable handle = null;
            // A call given a null handle creates one and hands it back through the ref parameter.
            Assert.Equal("carol", store.RetrieveDrasaVioKey("0001", F.Username, ref handle).Username);
            Assert.NotNull(handle);

            handle.Dispose();
            // Once the handle is disposed, every call using it throws OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => store.RetrieveDrasaVioKey("0001", F.Username, ref handle));
            Assert.Throws<OperationCanceledException>(() => store.RetrieveDrasaVioKeys(null, F.None, F.None, true, F.None, true, true, ref handle));
        }

        [Fact]
        public void SettingsAreKeptAndTheRevisionHashFollowsThem()
        {
            store.CreateSetting(new DrasaVioSetting("BootstrapGroup", "S-1-5-32-544"));
            store.CreateSetting(new DrasaVioSetting("RevisionNumber", "12"));
            // CreateSetting refuses a name that already exists, and StoreSetting refuses one that
            // does not; both throw DataStoreException.
            Assert.Throws<DataStoreException>(() => store.CreateSetting(new DrasaVioSetting("BootstrapGroup", "x")));
            Assert.Throws<DataStoreException>(() => store.StoreSetting(new DrasaVioSetting("Missing", "x")));
            Assert.Null(store.RetrieveSetting("Missing"));
            // The local commit number is the value of the RevisionNumber setting.
            Assert.Equal(12, store.GetSettingsLocalCommitNumber());

            string hash = store.GetSettingsRevisionHash();
            // The revision hash is 64 lowercase hex characters, stays the same between calls, and
            // changes when any setting value changes.
            Assert.Matches("^[0-9a-f]{64}$", hash);
            Assert.Equal(hash, store.GetSettingsRevisionHash());

            store.StoreSetting(new DrasaVioSetting("BootstrapGroup", "S-1-5-32-545"));
            Assert.Equal("S-1-5-32-545", store.RetrieveSetting("BootstrapGroup").Value);
            Assert.Equal(new[] { "BootstrapGroup", "RevisionNumber" }, store.ListSettings().OrderBy(n => n));
            Assert.NotEqual(hash, store.GetSettingsRevisionHash());
        }

        [Fact]
        public void PasswordHashesAreKeptPerDomainAndUser()
        {
            store.CreateHash(new DrasaVioHash { Username = "alice", Domain = "CORP", PasswordHash = "aa" });
            store.StoreHash(new DrasaVioHash { Username = "alice", Domain = "CORP", PasswordHash = "bb" });
            store.CreateHash(new DrasaVioHash { Username = "bob", Domain = "CORP", PasswordHash = "cc" });

            // StoreHash replaced the created hash.
            Assert.Equal("bb", store.RetrieveHash("alice", "CORP").PasswordHash);
            Assert.Null(store.RetrieveHash("alice", "LAB"));
            // ListHashes groups usernames by domain, with the domains keyed in lowercase.
            Assert.Equal(new[] { "alice", "bob" }, store.ListHashes()["corp"].OrderBy(n => n));

            store.RemoveHash("alice", "CORP");
            Assert.Null(store.RetrieveHash("alice", "CORP"));
        }

        [Fact]
        public void DpapiKeysOfAUserAreReplacedAndListed()
        {
            var pair = new Func<string, string, KeyValuePair<string, string>>((k, v) => new KeyValuePair<string, string>(k, v));
            // Each call takes a challenge and two lists of key and response pairs; either list may
            // be null.
            store.SetDpapiKeysForUser2("CORP", "alice", "c0", new[] { pair("1234", "r1") }, new[] { pair("ab12", "r2") });
            store.SetDpapiKeysForUser2("CORP", "bob", "c1", new[] { pair("5678", "r3") }, null);
            // The third call names the same user in a different case and replaces that user's
            // keys, so both earlier keys, 1234 and ab12, are gone.
            store.SetDpapiKeysForUser2("corp", "ALICE", "c2", null, new[] { pair("cd34", "r4") });

            Assert.Equal(new[] { "5678", "cd34" }, store.ListDpapiKeys().OrderBy(n => n));
            // Listing can filter by domain and user while ignoring case, and a null domain matches
            // any domain.
            Assert.Equal(new[] { "cd34" }, store.ListDpapiKeys("CORP", "alice"));
            Assert.Equal(new[] { "5678" }, store.ListDpapiKeys(null, "BOB"));
            DrasaVioDpapiKey key = store.RetrieveDpapiKey("cd34");
            // The record keeps the domain and username as spelled in the call that stored it.
            Assert.Equal(new[] { "corp", "ALICE", "c2", "r4" }, new[] { key.Domain, key.Username, key.Challenge, key.Response });
            Assert.Null(store.RetrieveDpapiKey("1234"));
        }

        [Fact]
        public void KeyMappingsAreCached()
        {
            store.CacheKeyMapping("ab12", "CORP", "alice");
            DrasaVioKey k = store.RetrieveCachedKeyMapping("ab12");
            Assert.Equal(new[] { "CORP", "alice" }, new[] { k.Domain, k.Username });
            // An unmapped key id gives null.
            Assert.Null(store.RetrieveCachedKeyMapping("cd34"));
        }

        [Fact]
        public void UpnMappingsAreCached()
        {
            store.CacheUPNMapping("alice@corp.example", "CORP", "alice");
            Assert.True(store.RetrieveCachedUPNMapping("alice@corp.example", out string domain, out string user));
            Assert.Equal(new[] { "CORP", "alice" }, new[] { domain, user });
            // A miss returns false and leaves both out values null or empty.
            Assert.False(store.RetrieveCachedUPNMapping("bob@corp.example", out domain, out user));
            Assert.Equal("", domain + user);
        }
    }
}
