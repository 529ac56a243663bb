/*
 * Tests the client end to end: settings requests travel through the LSA relay to the shared
 * service fixture, and YubiKey calls work on an emulated key file. LsaRelay points the relay at a
 * dead port only for the duration of an action. ClientYubiKeyTests sets the key file variable in
 * its constructor and clears it, and deletes the file, in Dispose. Because xunit builds a new test
 * instance for each test, every YubiKey test starts with the variable set and no key file.
 */
using System;
using System.IO;
using Melvator.DrasaVio.CSALnetClient;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Xunit;

namespace Security.Tests.CSALnetClient
{
    /// <summary>
    /// The service made unreachable for the LSA stand-in.
    /// </summary>
    public static class LsaRelay
    {
        /// <summary>
        /// Runs the action while the LSA stand-in relays to a loopback port nobody listens on.
        /// </summary>
        public static void WithServiceDown(Action action)
        {
            // FreePort returns a loopback port that was unused when it was probed, so relayed
            // calls made during the action find no listener.
            Environment.SetEnvironmentVariable("DRASAVIO_SERVICE_PORT", TestEnvironment.FreePort().ToString());
            try
            {
                action();
            }
            finally
            {
                // The finally block removes the variable even when the action throws, so later
                // tests reach the service again.
                Environment.SetEnvironmentVariable("DRASAVIO_SERVICE_PORT", null);
            }
        }
    }

    /// <summary>
    /// The client's requests go through the LSA stand-in to the service's socket.
    /// </summary>
    [Collection("Service")]
    public class ClientRequestTests
    {
        readonly ServiceFixture service;

        public ClientRequestTests(ServiceFixture service)
        {
            this.service = service;
        }

        static DrasaVioInfrastructureRequest AllSettings()
        {
            return new DrasaVioInfrastructureRequest { SettingsRequestMessage = new DrasaVioSettingsRequest { AllSettings = true } };
        }

        [Fact]
        public void ASettingsRequestComesBackWithTheServedSettings()
        {
            // Serve creates the setting or overwrites it, so this test passes whatever an earlier
            // test left in the store.
            service.Serve("ClientProbe", "through the LSA");
            using (var client = new Client())
            {
                // The loop sends two requests on the same client, so the second request also shows
                // that the client stays usable after its first call.
                for (int i = 0; i < 2; i++)
                {
                    var reply = client.ProcessRequest(AllSettings());
                    Assert.Null(reply.ErrorMessage);
                    Assert.Equal(DrasaVioSettingsResponseStatus.Ok, reply.SettingsResponseMessage.Status);
                    Assert.Contains(reply.SettingsResponseMessage.SettingPairs, p => p.SettingName == "ClientProbe" && p.SettingValue == "through the LSA");
                }
            }
        }

        [Fact]
        public void WithTheServiceDownTheCallThrowsLsaOperationException()
        {
            using (var client = new Client())
            {
                // The client is created before the port is redirected, so the expected failure
                // comes from ProcessRequest and not from constructing the client.
                LsaRelay.WithServiceDown(() =>
                {
                    var e = Assert.Throws<LsaOperationException>(() => client.ProcessRequest(AllSettings()));
                    Assert.Equal("Operation LsaCallAuthenticationPackage failed, status 0xC000005E", e.Message);
                });
            }
        }
    }

    /// <summary>
    /// The YubiKey calls against the emulated key, a file named by CSALC_YUBIKEY_FILE.
    /// </summary>
    public class ClientYubiKeyTests : IDisposable
    {
        readonly string keyFile = Path.Combine(TestEnvironment.Root, "yubikey");

        public ClientYubiKeyTests()
        {
            // Every client call in these tests reads the emulated key from this path.
            Environment.SetEnvironmentVariable("CSALC_YUBIKEY_FILE", keyFile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CSALC_YUBIKEY_FILE", null);
            File.Delete(keyFile);
        }

        [Fact]
        public void AKeyIsProgrammedAndUnprogrammed()
        {
            // Writing a serial line creates the emulated key, so the client sees it as present but
            // unconfigured, with serial 1234567.
            File.WriteAllText(keyFile, "1234567\n");
            using (var client = new Client())
            {
                Assert.Equal(Client.KeyState.KEY_UNCONFIGURED, client.GetYubiKeyStateInst());
                Assert.Equal(1234567u, client.GetYubiKeySerialInst());
                uint serial;
                Assert.Equal(Client.YKLIB_RC.YKLIB_OK, client.ProgramYubiKeyInst("000102030405060708090a0b0c0d0e0f",
                    "ddeeff00", "a1a2a3a4a5a6", "0123456789abcdef0123456789abcdef01234567", out serial));
                Assert.Equal(1234567u, serial);
                // Programming writes the public ID into the key file, where the test can read it
                // back.
                Assert.Contains("publicid ddeeff00", File.ReadAllText(keyFile));
                // The static call must report the same state as the instance call, because both
                // read the same file.
                Assert.Equal(Client.KeyState.KEY_CONFIGURED, Client.GetYubiKeyState());
                Assert.Equal(Client.YKLIB_RC.YKLIB_OK, client.UnprogramYubiKeyInst());
                Assert.Equal(Client.KeyState.KEY_UNCONFIGURED, client.GetYubiKeyStateInst());
            }
        }

        [Fact]
        public void WithNoKeyPresentNothingIsFoundOrWritten()
        {
            using (var client = new Client())
            {
                uint serial;
                Assert.Equal(Client.KeyState.KEY_NOT_FOUND, client.GetYubiKeyStateInst());
                Assert.Equal(0u, client.GetYubiKeySerialInst());
                Assert.Equal(Client.YKLIB_RC.YKLIB_NO_DEVICE, client.ProgramYubiKeyInst("000102030405060708090a0b0c0d0e0f",
                    "ddeeff00", "a1a2a3a4a5a6", "0123456789abcdef0123456789abcdef01234567", out serial));
                Assert.Equal(Client.YKLIB_RC.YKLIB_NO_DEVICE, client.UnprogramYubiKeyInst());
                // With no key present, the failed program and unprogram calls must not create the
                // file.
                Assert.False(File.Exists(keyFile));
            }
        }

        /// <summary>
        /// A client used after Dispose no longer has its package name, so Initialize fails; the
        /// failure must not count as a finished Initialize.
        /// </summary>
        [Fact]
        public void AFailedInitializeIsNotTakenAsDone()
        {
            var client = new Client();
            // This first call succeeds, which shows that Initialize works before Dispose.
            Assert.Equal(Client.KeyState.KEY_NOT_FOUND, client.GetYubiKeyStateInst());
            client.Dispose();
            // Repeating the call checks that the failure was not stored: the second call must fail
            // the same way.
            for (int i = 0; i < 2; i++)
            {
                var e = Assert.Throws<LsaOperationException>(() => client.GetYubiKeyStateInst());
                Assert.Equal("Operation LsaLookupAuthenticationPackage failed, status 0xC00000FE", e.Message);
            }
            // The final Dispose checks that a second Dispose, after the failed calls, does not
            // throw.
            client.Dispose();
        }
    }
}
