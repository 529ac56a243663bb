/*
 * Runs the service on the directory store from the fixture, with the NPS RADIUS handler in
 * OtpAndPin mode, and checks that a PAP password is accepted only when it holds both a fresh OTP
 * of the user's seeded YubiKey and the PIN stored for that user. The constructor writes the
 * policy, starts the core and then registers a configured handler factory. Dispose undoes all of
 * this: it stops the service and removes the policy key, the cache subkey and the log
 * configuration, so the next test instance starts clean. The test seeds a key and a PIN hash, then
 * sends its requests over the service socket.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using log4net;
using Melvator.Configuration;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service;
using Melvator.DrasaVio.Service.MessageHandlers.NpsRadius;
using Melvator.DrasaVio.Service.Settings;
using Melvator.Util;
using Melvator.YubiAuth;
using Microsoft.Win32;
using Security.Tests.ActiveDirectoryStore;
using Xunit;
using static Security.Tests.Handlers.HandlerTestKit;
using static Security.Tests.Validation.ValidationTests;

namespace Security.Tests.NpsRadius
{
    /// <summary>
    /// OtpAndPin: the user's PIN lives in the directory store, so the service runs on the stand-in
    /// directory (the service's registry-ad policy) and gets the requests on its socket.
    /// </summary>
    public sealed class NpsRadiusPinTests : IClassFixture<SlapdFixture>, IDisposable
    {
        /// <summary>
        /// The flat domain name goes into the stored key, the PIN hash and the User-Name, so all
        /// three must use this same value.
        /// </summary>
        static readonly string Domain = DomainConfigUtil.GetDomainInfo().DomainNameFlat;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own core, started here
        /// and stopped in Dispose.
        /// </summary>
        readonly LanriTraCore core = new LanriTraCore();
        readonly IDataStore store;

        public NpsRadiusPinTests(SlapdFixture directory)
        {
            store = directory.Store;
            // The policy is written before StartService so the service finds it when it starts.
            using (RegistryKey policy = directory.WriteShippedPolicy())
            {
                // The domain controller's settings class maps domains through the forest API,
                // which Mono lacks.
                policy.SetValue("DSCS", typeof(DataStoreCachingSettings).AssemblyQualifiedName);
            }
            // The handler factory is added only after the service is started.
            core.StartService();
            var factory = new NpsRadiusMessageHandlerFactory();
            var config = new DictionaryConfiguration();
            config["PapMode"] = PapMode.OtpAndPin.ToString();
            factory.Configure(config);
            core.AddHandlerFactory(typeof(DrasaVioNpsRadiusMessage), factory);
        }

        public void Dispose()
        {
            core.StopService();
            // Passing false means a missing policy key does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(SlapdFixture.PolicyPath, false);
            RegistryUtilities.ClearSubKey(RegistryUtilities.SETTINGS_PATH, DataStoreCachingSettings.CACHE_SUBKEY);
            LogManager.GetRepository().ResetConfiguration();
        }

        [Fact]
        public void OtpAndPinAcceptsTheOwnersOtpOnlyWithHisPin()
        {
            // A fresh user name keeps this test's key and PIN apart from records left by other
            // runs.
            string user = "pin-" + NewId();
            byte[] aesKey = RandomBytes(16);
            byte[] publicId = NpsRadiusTests.SeedYubiKey(store, user, aesKey);
            using (var sha = SHA256.Create())
                store.CreateUserPin(new DrasaVioUserPin { Domain = Domain, Username = user, Length = 4,
                    Hash = Hex.Encode(sha.ComputeHash(Encoding.UTF8.GetBytes(Domain.ToUpperInvariant() + "\\" + user + ":1234"))) });
            Func<string, NpsRadiusCode> send = password => SendOnSocket(new DrasaVioMessage
                { NpsRadiusMessage = NpsRadiusTests.Request(Domain + "\\" + user, password) }).NpsRadiusMessage.MessageType;

            // The PIN comes before the OTP, with OTP counter 1.
            Assert.Equal(NpsRadiusCode.AccessAccept, send("1234" + YubiOtp(publicId, aesKey, 1, 0)));
            // The PIN can also follow the OTP after a dash; counter 2 keeps this OTP newer than
            // the last one.
            Assert.Equal(NpsRadiusCode.AccessAccept, send(YubiOtp(publicId, aesKey, 2, 0) + "-1234"));
            // A fresh, valid OTP with the wrong PIN must not be accepted.
            Assert.NotEqual(NpsRadiusCode.AccessAccept, send("9999" + YubiOtp(publicId, aesKey, 3, 0)));
            // The right PIN with an OTP made under another AES key must not be accepted either.
            Assert.NotEqual(NpsRadiusCode.AccessAccept, send("1234" + YubiOtp(publicId, RandomBytes(16), 4, 0)));
        }
    }
}
