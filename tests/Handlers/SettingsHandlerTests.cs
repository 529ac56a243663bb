/*
 * Checks the settings handler through the shared service. A request for all settings returns every
 * stored pair followed by the revision number and hash. With SupportGZ, the same response instead
 * comes as gzip-compressed protobuf, and IfNotHash or IfNotRevision turn an unchanged answer into
 * NotModified. A request naming one setting is answered from values under the DSCache key of the
 * settings registry path, and an IPAddressCheck tests the address against a range stored there.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.Util;
using Microsoft.Win32;
using ProtoBuf;
using Xunit;

namespace Security.Tests.Handlers
{
    [Collection("Service")]
    public class SettingsHandlerTests
    {
        readonly ServiceFixture service;

        public SettingsHandlerTests(ServiceFixture service)
        {
            this.service = service;
        }

        DrasaVioSettingsResponse Ask(DrasaVioSettingsRequest request)
        {
            return service.Send(new DrasaVioMessage { SettingsRequestMessage = request }).SettingsResponseMessage;
        }

        /// <summary>
        /// Flattens pairs to "name=value" strings so whole responses compare as arrays.
        /// </summary>
        static string[] Pairs(DrasaVioSettingsResponse response)
        {
            return response.SettingPairs.Select(p => p.SettingName + "=" + p.SettingValue).ToArray();
        }

        [Fact]
        public void AllSettingsComeWithTheRevisionGzippedWhenAskedAndSmallerAndNotAgainWhenUnchanged()
        {
            // Forty settings sharing one long value give the compressor repetition, so the size
            // check below holds; they are left in the store.
            for (int i = 0; i < 40; i++)
                service.Store.CreateSetting(new DrasaVioSetting("HandlerProbe" + i, "a value repeated in every probe setting"));
            var plain = Ask(new DrasaVioSettingsRequest { AllSettings = true, SupportGZ = false });
            Assert.Equal(DrasaVioSettingsResponseStatus.Ok, plain.Status);
            Assert.Null(plain.SettingPairsGZ);
            Assert.Contains("HandlerProbe7=a value repeated in every probe setting", Pairs(plain));
            // The revision pairs come last, number before hash; the next two lines read them for
            // the conditional requests.
            Assert.Equal(new[] { "RevisionNumber", "RevisionHash" }, plain.SettingPairs.Skip(plain.SettingPairs.Count - 2).Select(p => p.SettingName));
            string hash = plain.SettingPairs.Last().SettingValue;
            long revision = long.Parse(plain.SettingPairs[plain.SettingPairs.Count - 2].SettingValue);

            var zipped = Ask(new DrasaVioSettingsRequest { AllSettings = true, SupportGZ = true });
            Assert.Null(zipped.SettingPairs);
            var plainBytes = new MemoryStream();
            // The compressed size is measured against the protobuf encoding of the plain response.
            Serializer.Serialize(plainBytes, plain);
            Assert.True(zipped.SettingPairsGZ.Length < plainBytes.Length);
            // The gzip payload is itself a serialized DrasaVioSettingsResponse whose pairs equal
            // the plain ones.
            using (var gz = new GZipStream(new MemoryStream(zipped.SettingPairsGZ), CompressionMode.Decompress))
                Assert.Equal(Pairs(plain), Pairs(Serializer.Deserialize<DrasaVioSettingsResponse>(gz)));

            // Only the first 10 characters of the hash are sent, and that prefix is enough for
            // NotModified.
            Assert.Equal(DrasaVioSettingsResponseStatus.NotModified, Ask(new DrasaVioSettingsRequest { AllSettings = true, IfNotHash = hash.Substring(0, 10) }).Status);
            Assert.Equal(DrasaVioSettingsResponseStatus.NotModified, Ask(new DrasaVioSettingsRequest { AllSettings = true, IfNotRevision = revision }).Status);
            // A hash, when given, decides alone.
            Assert.Equal(DrasaVioSettingsResponseStatus.Ok, Ask(new DrasaVioSettingsRequest { AllSettings = true, IfNotHash = "zz", IfNotRevision = revision }).Status);
        }

        [Fact]
        public void OneSettingOrAnIpRangeCheckIsAnsweredFromTheCachedSettings()
        {
            // The values are written straight into the DSCache key, not through the store, and the
            // finally block removes them again.
            RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, "DSCache", "HandlerProbe", "probe value");
            RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, "DSCache", "HandlerProbeRanges", "10.1.0.0/16");
            try
            {
                var one = Ask(new DrasaVioSettingsRequest { SettingName = "HandlerProbe" });
                Assert.Equal("Ok HandlerProbe probe value", string.Join(" ", one.Status, one.SettingName, one.SettingValue));
                Assert.Equal(DrasaVioSettingsResponseStatus.NotFound, Ask(new DrasaVioSettingsRequest { SettingName = "HandlerProbeMissing" }).Status);
                Assert.Equal(DrasaVioSettingsResponseStatus.Matched, Ask(new DrasaVioSettingsRequest { SettingName = "HandlerProbeRanges", IPAddressCheck = new byte[] { 10, 1, 2, 3 } }).Status);
                Assert.Equal(DrasaVioSettingsResponseStatus.Missing, Ask(new DrasaVioSettingsRequest { SettingName = "HandlerProbeRanges", IPAddressCheck = new byte[] { 10, 2, 0, 1 } }).Status);
            }
            finally
            {
                using (var cache = Registry.LocalMachine.OpenSubKey(RegistryUtilities.SETTINGS_PATH + "\\DSCache", true))
                {
                    cache.DeleteValue("HandlerProbe");
                    cache.DeleteValue("HandlerProbeRanges");
                }
            }
        }
    }
}
