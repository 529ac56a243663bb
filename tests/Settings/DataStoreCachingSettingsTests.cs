using System;
using Melvator.DrasaVio.Service.Settings;
using Melvator.Util;
using Security.Tests.CSALnetClient;
using Xunit;

namespace Security.Tests.Settings
{
    /// <summary>
    /// The member-server settings cache, loaded as the cache coordinator does it, from the running
    /// service through the client and the LSA stand-in.
    /// </summary>
    [Collection("Service")]
    public class DataStoreCachingSettingsTests : IDisposable
    {
        readonly DataStoreCachingSettings settings = new DataStoreCachingSettings();
        readonly ServiceFixture service;

        public DataStoreCachingSettingsTests(ServiceFixture service)
        {
            this.service = service;
            settings.DataStore = service.Store;
        }

        public void Dispose()
        {
            settings.Dispose();
        }

        void Load()
        {
            settings.AcquireWriteLock();
            try
            {
                settings.LoadCache();
            }
            finally
            {
                settings.ReleaseWriteLock();
            }
        }

        static void PutInCache(string name, string value)
        {
            RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, DataStoreCachingSettings.CACHE_SUBKEY, name, value);
        }

        [Fact]
        public void TheCacheFollowsTheServedRevision()
        {
            // A long repetitive value makes the service send the pairs gzipped.
            string value = new string('x', 300);
            service.Serve("CacheProbe", value + "1");
            Load();
            Assert.Equal(value + "1", settings.GetString("CacheProbe"));
            Assert.Equal(service.Store.GetSettingsRevisionHash(), settings.GetString("RevisionHash"));

            PutInCache("LocalOnly", "kept");
            Load();
            Assert.Equal("kept", settings.GetString("LocalOnly"));

            service.Serve("CacheProbe", value + "2");
            Load();
            Assert.Equal(value + "2", settings.GetString("CacheProbe"));
            Assert.Equal("gone", settings.GetString("LocalOnly", "gone"));
        }

        [Fact]
        public void WithTheServiceDownTheCacheKeepsItsValues()
        {
            PutInCache("StaleProbe", "stale");
            LsaRelay.WithServiceDown(Load);
            Assert.Equal("stale", settings.GetString("StaleProbe"));
        }

        /// <summary>
        /// The service has no handler for name lookups and answers them with an error, so the
        /// names keep the forms guessed from the input.
        /// </summary>
        [Fact]
        public void NamesKeepTheirGivenFormsWhenTheLookupFails()
        {
            string nbDomain, nbUser, upn, fqdn;
            settings.NormalizeUsername("CORP", "bob", out nbDomain, out nbUser, out upn, out fqdn);
            Assert.Equal(new[] { "CORP", "bob", "bob@CORP", null }, new[] { nbDomain, nbUser, upn, fqdn });
            settings.NormalizeUsername("", "bob@corp.example", out nbDomain, out nbUser, out upn, out fqdn);
            Assert.Equal(new[] { "", "bob", "bob@corp.example", null }, new[] { nbDomain, nbUser, upn, fqdn });
        }
    }
}
