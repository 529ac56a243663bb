/*
 * Covers three service building blocks. Layered configuration chains a registry key ahead of
 * in-memory defaults and is wrapped so DPAPI-protected values read back decrypted. The message
 * protocol writes and reads messages back, and cached settings match IP ranges and regexes.
 * Registry keys are created under fresh GUID paths or the shared DSCache settings key and removed
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Melvator.Configuration;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service.Settings;
using Melvator.Util;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests.Service
{
    public class ConfigurationTests
    {
        [Fact]
        public void ChainedValuesComeFromTheFirstThatHasThemAndChildrenAreRequired()
        {
            // A fresh GUID path keeps runs apart from each other and from real configuration.
            string path = @"Software\TestsConfig\" + Guid.NewGuid().ToString("N");
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue("DataStore", "FromRegistry");
                key.CreateSubKey(@"Connectors\Socket").SetValue("ConnectorType", "A");
            }
            var defaults = new DictionaryConfiguration();
            defaults["DataStore"] = "Default";
            defaults["CustomLdapSource"] = "true";
            // The dpapi: prefix marks the value as Base64 of a machine-scope DPAPI blob, which
            // ProtectedConfiguration decrypts on read.
            var protectedValue = "dpapi:" + Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes("s3cret"), null, DataProtectionScope.LocalMachine));
            defaults["Password"] = protectedValue;

            using (IConfiguration config = new ProtectedConfiguration(new ChainedConfiguration(
                new RegistryConfiguration(Registry.LocalMachine.OpenSubKey(path)), defaults)))
            {
                // The registry is first in the chain, so its DataStore wins over the default.
                // CustomLdapSource is absent from the registry and falls through to the defaults,
                // while Missing is absent from both and reads null.
                Assert.Equal("FromRegistry", config["DataStore"]);
                Assert.Equal("true", config["CustomLdapSource"]);
                Assert.Null(config["Missing"]);
                Assert.Equal("s3cret", config["Password"]);
                using (var connectors = ConfigUtil.GetRequiredChild(config, "Connectors"))
                    Assert.Equal(new[] { "A" }, connectors.Children.Select(c => c["ConnectorType"]));
                // GetRequiredChild throws ConfigurationException rather than returning null when
                // no layer has the child.
                Assert.Throws<ConfigurationException>(() => ConfigUtil.GetRequiredChild(config, "MessageHandlers"));
            }
            Registry.LocalMachine.DeleteSubKeyTree(path);
        }
    }

    public class ProtocolTests
    {
        [Fact]
        public void MessagesRoundTripTypedByTheirRequestAndBadBytesAreProtocolErrors()
        {
            var protocol = new DrasaVioProtocol<DrasaVioMessage>();
            var stream = new MemoryStream();
            protocol.WriteMessage(stream, new DrasaVioMessage
            {
                OperationIds = new DrasaVioOperationIds { ConnectionId = "c", OperationId = 7 },
                SettingsRequestMessage = new DrasaVioSettingsRequest { SettingName = "x", IfNotRevision = 3 },
            });
            stream.Position = 0;
            var message = protocol.ReadMessage(stream);
            // MessageType is the type of the request that is set; a message holding only a
            // response has none, as the next line shows.
            Assert.Equal(typeof(DrasaVioSettingsRequest), message.MessageType);
            Assert.Equal(7, message.OperationIds.OperationId);
            Assert.Equal(3, message.SettingsRequestMessage.IfNotRevision);
            Assert.Null(new DrasaVioMessage { SettingsResponseMessage = new DrasaVioSettingsResponse() }.MessageType);

            // Both byte sequences are malformed input, and ReadMessage reports them as
            // DrasaVioProtocolException rather than a lower-level error.
            Assert.Throws<DrasaVioProtocolException>(() => protocol.ReadMessage(new MemoryStream(new byte[] { 0xff, 0xff, 0xff, 0xff })));
            Assert.Throws<DrasaVioProtocolException>(() => protocol.ReadMessage(new MemoryStream(new byte[] { 0x52, 0x05, 0x0a })));
        }
    }

    [Collection("Service")]
    public class SettingsMatchTests
    {
        [Fact]
        public void RangeAndRegexSettingsMatchOnFirstAndLaterUse()
        {
            // Entries are separated by semicolons and may be CIDR blocks or inclusive dash ranges.
            RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, "DSCache", "Ranges", "10.0.0.0/8; 192.168.1.5-192.168.1.9");
            RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, "DSCache", "Admins", "^adm");
            var settings = new DataStoreCachingSettings();
            try
            {
                // The checks run twice, so the first use of each setting and a later use must give
                // the same answers.
                for (int i = 0; i < 2; i++)
                {
                    Assert.True(settings.MatchesIPAddressRangeList("Ranges", IPAddress.Parse("10.20.30.40")));
                    Assert.True(settings.MatchesIPAddressRangeList("Ranges", IPAddress.Parse("::ffff:192.168.1.9")));
                    Assert.False(settings.MatchesIPAddressRangeList("Ranges", IPAddress.Parse("192.168.1.10")));
                    // ADMbob matches ^adm, so the regex match ignores case.
                    Assert.True(settings.MatchesRegexSetting("Admins", "ADMbob"));
                    Assert.False(settings.MatchesRegexSetting("Admins", "bob"));
                }
                // A setting that does not exist matches nothing instead of throwing.
                Assert.False(settings.MatchesIPAddressRangeList("NoSuchSetting", IPAddress.Loopback));
                Assert.False(settings.MatchesRegexSetting("NoSuchSetting", "x"));
            }
            finally
            {
                RegistryUtilities.ClearSubKey(RegistryUtilities.SETTINGS_PATH, "DSCache");
                settings.Dispose();
            }
        }
    }
}
