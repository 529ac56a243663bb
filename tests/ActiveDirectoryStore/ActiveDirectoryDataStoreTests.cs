using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melvator.Configuration;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.ActiveDirectory;
using Melvator.DrasaVio.DataStore.ActiveDirectory.Configuration;
using Xunit;
using F = Melvator.DrasaVio.DataStore.DrasaVioKey.Fields;

namespace Security.Tests.ActiveDirectoryStore
{
    /// <summary>
    /// The store against the stand-in directory. The tests share one directory, so each uses
    /// names of its own.
    /// </summary>
    public sealed class ActiveDirectoryDataStoreTests : IClassFixture<SlapdFixture>
    {
        readonly SlapdFixture directory;
        readonly ActiveDirectoryDataStore store;

        public ActiveDirectoryDataStoreTests(SlapdFixture directory)
        {
            this.directory = directory;
            store = directory.Store;
        }

        /// <summary>
        /// The messages the management program shows; with no settings the defaults look for the
        /// machine's domain.
        /// </summary>
        [Theory]
        [InlineData("secret", true, null)]
        [InlineData("wrong", true, "Invalid Credentials")]
        [InlineData("secret", false, "Connect Error")]
        [InlineData(null, false, "Unable to determine DrasaVio Active Directory partition name.  Are we connected to a domain?")]
        public void ConnectsWithTheRightAccountAndReportsAWrongOneOrNoServer(string password, bool server, string error)
        {
            var other = new ActiveDirectoryDataStore();
            if (password == null)
                other.Config = new ActiveDirectoryDataStoreConfiguration();
            else
                other.Configure(SlapdFixture.Settings(password, server ? directory.Port : TestEnvironment.FreePort()));
            try
            {
                if (error == null)
                {
                    other.Connect();
                    Assert.Contains("BootstrapGroup", other.ListSettings());
                }
                else
                    Assert.Equal(error, Assert.ThrowsAny<Exception>(() => other.Connect()).Message.Trim());
            }
            finally
            {
                other.Dispose();
            }
        }

        /// <summary>
        /// With no DC name in the settings the name is discovered, and SSL is on unless set.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData("false", false)]
        public void ADiscoveredDomainControllerIsReachedOverSSLUnlessSetOtherwise(string ssl, bool expected)
        {
            var settings = new DictionaryConfiguration();
            settings["DomainControllerSSL"] = ssl;
            Assert.Equal(expected, new ActiveDirectoryDataStoreConfiguration(settings).SSL);
        }

        [Fact]
        public void AWritableDomainControllerSetByHandIsKeptWhenTheAccountOrPartitionChanges()
        {
            var settings = new DictionaryConfiguration();
            settings["DomainControllerName"] = "dc1.example.com";
            var config = new ActiveDirectoryDataStoreConfiguration(settings) { WriteableDomainControllerName = "dc2.example.com" };
            config.DomainControllerUsername = SlapdFixture.Admin;
            config.DomainControllerPassword = "secret";
            config.PartitionName = SlapdFixture.Partition;
            Assert.Equal(new[] { "dc1.example.com", "dc2.example.com" }, new[] { config.DomainControllerName, config.WriteableDomainControllerName });
        }

        [Fact]
        public void KeysAreCreatedRetrievedStoredListedAndRemoved()
        {
            store.CreateDrasaVioKey("0a1b", new DrasaVioKey { Username = "alice", Domain = "KEYS", TokenType = DrasaVioKey.TokenTypes.Local, AesKey = "00ff" },
                F.Username | F.Domain | F.TokenType | F.AesKey);
            DrasaVioKey k = store.RetrieveDrasaVioKey("0a1b", F.PublicId | F.Username);
            Assert.Equal(new object[] { "0a1b", "alice", null, null }, new object[] { k.PublicId, k.Username, k.Domain, k.TokenType });

            k.Username = "carol";
            k.OtpCounter = 0x0503;
            store.StoreDrasaVioKey("0a1b", k, F.Username | F.OtpCounter);
            k = store.RetrieveDrasaVioKey("0a1b", F.All);
            Assert.Equal(new object[] { "carol", "KEYS", 0x0503, DrasaVioKey.TokenTypes.Local },
                new object[] { k.Username, k.Domain, k.OtpCounter, k.TokenType });
            Assert.Equal(new[] { "0a1b" }, store.RetrieveDrasaVioKeys("CAROL", "keys", F.PublicId).Select(x => x.PublicId));
            Assert.Contains("0a1b", store.ListDrasaVioKeys());

            // As the reassign wizard's "Unassign key" stores it.
            store.StoreDrasaVioKey("0a1b", new DrasaVioKey(), F.Username | F.Domain);
            k = store.RetrieveDrasaVioKey("0a1b", F.All);
            Assert.Equal(new object[] { null, null, "00ff" }, new object[] { k.Username, k.Domain, k.AesKey });

            store.RemoveDrasaVioKey("0a1b");
            Assert.Null(store.RetrieveDrasaVioKey("0a1b", F.All));
            Assert.DoesNotContain("0a1b", store.ListDrasaVioKeys());
            Assert.Throws<DataStoreException>(() => store.StoreDrasaVioKey("0a1b", k, F.Username));
            Assert.Throws<DataStoreException>(() => store.RemoveDrasaVioKey("0a1b"));
        }

        [Fact]
        public void EveryFieldRoundTripsUnderItsAttribute()
        {
            DrasaVioKey key = RegistryStore.RegistryDataStoreTests.KeyWithEveryField();
            store.CreateDrasaVioKey("f1e1d", key, F.All);

            string entry = directory.Ldap("ldapsearch", "-LLL -o ldif-wrap=no -s base -b CN=f1e1d,CN=DrasaVioKeys," + SlapdFixture.Partition);
            var attributes = entry.Split('\n').Where(l => l.Contains(": ")).ToDictionary(l => l.Substring(0, l.IndexOf(':')), l => l.Substring(l.IndexOf(": ") + 2));
            Assert.Equal(new[] { "cn", "dn", "melvatorDrasaVioAesKey", "melvatorDrasaVioChallengeSecret", "melvatorDrasaVioCounterUpdateTimeStamp",
                "melvatorDrasaVioDescriptiveID", "melvatorDrasaVioDomain", "melvatorDrasaVioLastReplayOpenSource", "melvatorDrasaVioLastReplayOpenSourceIP",
                "melvatorDrasaVioLastValidOtp", "melvatorDrasaVioOathDrift", "melvatorDrasaVioOathInterval", "melvatorDrasaVioOathSecret",
                "melvatorDrasaVioOtpCounter", "melvatorDrasaVioPublicId", "melvatorDrasaVioPublicIdReadable", "melvatorDrasaVioSecretId",
                "melvatorDrasaVioSerialNumber", "melvatorDrasaVioTimestamp", "melvatorDrasaVioTokenAlgorithm", "melvatorDrasaVioTokenType",
                "melvatorDrasaVioUsername", "objectClass" }, attributes.Keys.OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "20240506070809.0Z", "0a010203", "3", "melvatorDrasaVioKey" }, new[] { attributes["melvatorDrasaVioCounterUpdateTimeStamp"],
                attributes["melvatorDrasaVioLastReplayOpenSourceIP"], attributes["melvatorDrasaVioTokenType"], attributes["objectClass"] });

            DrasaVioKey k = store.RetrieveDrasaVioKey("f1e1d", F.All);
            foreach (var p in typeof(DrasaVioKey).GetProperties().Where(p => p.Name != "RequestedFields" && p.Name != "LastModified"))
                Assert.True(Equals(p.GetValue(key) ?? "f1e1d", p.GetValue(k)), p.Name);
            Assert.InRange(k.LastModified, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        }

        /// <summary>
        /// Three keys of the domain LISTING: l1 bob's, l2 unassigned, l3 amy's recovery token.
        /// </summary>
        void CreateListingKeys()
        {
            if (store.RetrieveDrasaVioKey("l1", F.PublicId) != null)
                return;
            F fields = F.Username | F.Domain | F.TokenType | F.SerialNumber | F.OtpCounter | F.CounterUpdateTimestamp;
            store.CreateDrasaVioKey("l1", new DrasaVioKey { Username = "bob", Domain = "LISTING", TokenType = DrasaVioKey.TokenTypes.Local,
                SerialNumber = 3, OtpCounter = 20, CounterUpdateTimestamp = new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc) }, fields);
            store.CreateDrasaVioKey("l2", new DrasaVioKey { Domain = "LISTING", TokenType = DrasaVioKey.TokenTypes.Okta,
                SerialNumber = 1, OtpCounter = 100 }, fields);
            store.CreateDrasaVioKey("l3", new DrasaVioKey { Username = "amy", Domain = "LISTING", TokenType = DrasaVioKey.TokenTypes.RecoveryOath,
                SerialNumber = 2, OtpCounter = 3, CounterUpdateTimestamp = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc) }, fields);
        }

        string List(string search, F searchProperty, F sortProperty, bool ascending, bool includeRecovery, bool includeNull)
        {
            IDisposable handle = null;
            return string.Join(" ", store.RetrieveDrasaVioKeys(search, searchProperty, sortProperty, ascending, F.None, includeRecovery, includeNull, ref handle)
                .Select(k => k.PublicId).Where(pid => pid.StartsWith("l")));
        }

        /// <summary>
        /// As the management program's "Filter by" choices and search box ask.
        /// </summary>
        [Theory]
        [InlineData(null, F.None, false, false, "l1 l2")]
        [InlineData(null, F.None, true, false, "l1 l2 l3")]
        [InlineData(null, F.Username, true, false, "l1 l3")]
        [InlineData(null, F.Username, true, true, "l2")]
        [InlineData("AM", F.Username, true, false, "l3")]
        [InlineData("list", ~F.None, false, false, "l1 l2")]
        [InlineData("okta", F.KeyType, true, false, "l2")]
        public void ListingFiltersAsTheManagementProgramAsks(string search, F searchProperty, bool includeRecovery, bool includeNull, string expected)
        {
            CreateListingKeys();
            Assert.Equal(expected, List(search, searchProperty, F.PublicId, true, includeRecovery, includeNull));
        }

        /// <summary>
        /// The columns' fields, nulls first ascending; descending is the reverse.
        /// </summary>
        [Theory]
        [InlineData(F.Username, "l2 l3 l1")]
        [InlineData(F.Domain, "l1 l2 l3")]
        [InlineData(F.PublicId, "l1 l2 l3")]
        [InlineData(F.KeyType, "l1 l3 l2")]
        [InlineData(F.OtpCounter, "l3 l1 l2")]
        [InlineData(F.LastUsed, "l2 l3 l1")]
        [InlineData(F.SerialNumber, "l2 l3 l1")]
        public void ListingSortsByEachColumnBothWays(F sortProperty, string ascending)
        {
            CreateListingKeys();
            Assert.Equal(ascending, List("LISTING", F.Domain, sortProperty, true, true, false));
            Assert.Equal(string.Join(" ", Enumerable.Reverse(ascending.Split(' '))), List("LISTING", F.Domain, sortProperty, false, true, false));
        }

        [Fact]
        public void RowsAreFetchedUntilTheHandleIsDisposed()
        {
            CreateListingKeys();
            IDisposable handle = null;
            store.RetrieveDrasaVioKeys(null, F.None, F.Username, true, F.Username, true, false, ref handle);
            Assert.Equal("bob", store.RetrieveDrasaVioKey("l1", ~(F.SystemSecret | F.AesKey), ref handle).Username);

            handle.Dispose();
            Assert.Throws<OperationCanceledException>(() => store.RetrieveDrasaVioKey("l1", F.All, ref handle));
            Assert.Throws<OperationCanceledException>(() => store.RetrieveDrasaVioKeys(null, F.None, F.None, true, F.None, true, false, ref handle));
        }

        [Fact]
        public void SettingsAreKeptAndTheirRevisionFollowsThem()
        {
            string hash = store.GetSettingsRevisionHash();
            long number = store.GetSettingsLocalCommitNumber(), secureNumber = store.GetSecureSettingsLocalCommitNumber();

            Thread.Sleep(1000); // the stand-in directory's commit number counts seconds
            store.CreateSetting(new DrasaVioSetting("Probe", "1"));
            Assert.ThrowsAny<Exception>(() => store.CreateSetting(new DrasaVioSetting("Probe", "x")));
            Assert.Equal("1", store.RetrieveSetting("Probe").Value);
            Assert.Null(store.RetrieveSetting("Missing"));
            Assert.Contains("Probe", store.ListSettings());
            Assert.NotEqual(hash, hash = store.GetSettingsRevisionHash());
            Assert.True(number < (number = store.GetSettingsLocalCommitNumber()));
            Assert.InRange(number, 1, uint.MaxValue); // a member's settings cache reads it as a uint

            Thread.Sleep(1000);
            store.StoreSetting(new DrasaVioSetting("Probe", "2"));
            Assert.Equal("2", store.RetrieveSetting("Probe").Value);
            Assert.NotEqual(hash, hash = store.GetSettingsRevisionHash());
            Assert.True(number < (number = store.GetSettingsLocalCommitNumber()));
            Assert.Throws<DataStoreException>(() => store.StoreSetting(new DrasaVioSetting("Missing", "x")));

            store.CreateSecureSetting(new DrasaVioSetting("SecureProbe", "s1"));
            store.StoreSecureSetting(new DrasaVioSetting("SecureProbe", "s2"));
            Assert.Equal("s2", store.RetrieveSecureSetting("SecureProbe").Value);
            Assert.Equal(new[] { "SecureProbe" }, store.ListSecureSettings());
            Assert.DoesNotContain("SecureProbe", store.ListSettings());
            Assert.True(secureNumber < store.GetSecureSettingsLocalCommitNumber());
            Assert.Equal(hash, store.GetSettingsRevisionHash());
            Assert.Equal(number, store.GetSettingsLocalCommitNumber());
        }

        [Fact]
        public void PasswordHashesAreKeptPerDomainAndUser()
        {
            store.CreateHash(new DrasaVioHash { Username = "hal", Domain = "HASHES", PasswordHash = "01" });
            store.StoreHash(new DrasaVioHash { Username = "hal", Domain = "HASHES", PasswordHash = "02" });
            store.CreateHash(new DrasaVioHash { Username = "hal", Domain = "OTHER", PasswordHash = "03" });
            Assert.Equal("02", store.RetrieveHash("hal", "HASHES").PasswordHash);
            Assert.Null(store.RetrieveHash("hal", null));
            Assert.Equal(new[] { "hal" }, store.ListHashes()["HASHES"]);

            store.RemoveHash("hal", "HASHES");
            Assert.Null(store.RetrieveHash("hal", "HASHES"));
            Assert.Equal("03", store.RetrieveHash("hal", "OTHER").PasswordHash);
        }

        [Fact]
        public void ComputersAreFoundByNameAndAddress()
        {
            byte[] first = { 10, 0, 0, 1 }, second = { 10, 0, 0, 2 };
            store.CreateComputer(new DrasaVioComputer { ComputerName = "ws1", IPAddresses = new HashSet<byte[]> { first } });
            Assert.Null(store.RetrieveComputer("ws2"));
            DrasaVioComputer computer = store.RetrieveComputer("ws1");
            Assert.True(computer.IPAddresses.SetEquals(new[] { first }));
            Assert.InRange(computer.LastModified, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

            computer.IPAddresses.Add(second);
            store.StoreComputer(computer);
            Assert.Equal(new[] { "ws1" }, store.RetrieveComputers(second).Select(c => c.ComputerName));
            Assert.Contains("ws1", store.ListComputers());
            Assert.Throws<DataStoreException>(() => store.StoreComputer(new DrasaVioComputer { ComputerName = "ws2" }));

            store.RemoveComputer("ws1");
            Assert.Empty(store.RetrieveComputers(first));
            Assert.DoesNotContain("ws1", store.ListComputers());
        }

        [Fact]
        public void UserPinsAreKeptPerDomainAndUser()
        {
            store.CreateUserPin(new DrasaVioUserPin { Domain = "PINS", Username = "pat", Hash = "aa", Length = 4 });
            store.StoreUserPin(new DrasaVioUserPin { Domain = "PINS", Username = "pat", Hash = "bb", Length = 6 });
            DrasaVioUserPin pin = store.RetrieveUserPin("PINS", "pat");
            Assert.Equal(new object[] { "PINS", "pat", "bb", 6 }, new object[] { pin.Domain, pin.Username, pin.Hash, pin.Length });
            Assert.Null(store.RetrieveUserPin("OTHER", "pat"));
            Assert.Contains("pat@PINS", store.ListUserPins());
            Assert.Throws<DataStoreException>(() => store.StoreUserPin(new DrasaVioUserPin { Domain = "OTHER", Username = "pat" }));

            store.RemoveUserPin("PINS", "pat");
            Assert.Null(store.RetrieveUserPin("PINS", "pat"));
        }

        [Fact]
        public void AUserIsAddedToTheBootstrapGroupOnce()
        {
            directory.Ldap("ldapadd", "", "dn: CN=Dora,CN=Users,DC=example,DC=com\nobjectClass: user\ncn: Dora\nsAMAccountName: dora\n");
            Assert.True(store.AddUserToBootstrap("dora", "CORP"));
            Assert.True(store.AddUserToBootstrap("DORA", "CORP"));
            Assert.False(store.AddUserToBootstrap("nobody", "CORP"));

            string group = directory.Ldap("ldapsearch", "-LLL -b \"CN=DrasaVio New Users,CN=Users,DC=example,DC=com\" member");
            Assert.Equal(new[] { "member: cn=dora,cn=users,dc=example,dc=com" }, group.ToLower().Split('\n').Where(l => l.StartsWith("member")));
        }
    }
}
