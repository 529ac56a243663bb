/*
 * Exercises what the self-provisioning window relies on, without opening the window. An emulated
 * key lives in a file named by an environment variable. An otpauth URI is QR-encoded with the
 * ThoughtWorks encoder and decoded back with ZXing. Provisioning and validation requests go
 * through the client library to the running service. EmulatedKey owns that file for one test: its
 * constructor points the client at it, Program writes fresh secrets through the client, Identity
 * reads them back, Press builds an OTP from them, and Dispose clears the variable and deletes the
 * file. The operations tests share the Service collection's fixture, which serves partition
 * settings and holds the store.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;
using Melvator.DrasaVio.Common;
using Melvator.DrasaVio.CSALnetClient;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service.Settings;
using Melvator.Oath;
using Melvator.Security;
using Melvator.Util;
using Melvator.YubiAuth;
using Microsoft.Win32;
using Xunit;
using static Security.Tests.Handlers.HandlerTestKit;
using static Security.Tests.Validation.ValidationTests;
using DrasaVioTokenType = Melvator.DrasaVio.DataStore.DrasaVioKey.TokenTypes;

namespace Security.Tests.SelfProvisionUI
{
    /// <summary>
    /// The emulated YubiKey (CSALC_YUBIKEY_FILE) as the self-provisioning window drives it.
    /// </summary>
    public sealed class EmulatedKey : IDisposable
    {
        /// <summary>
        /// The client reads and writes the key's lines here; tests seed it with a serial line
        /// before asking for the key's state or programming it.
        /// </summary>
        public readonly string File = Path.Combine(TestEnvironment.Root, "yubikey-selfprovision");

        public EmulatedKey()
        {
            // Set here so that the Client calls made inside a using block on this object find the
            // emulated key; Dispose clears it, so tests run afterwards see no key.
            Environment.SetEnvironmentVariable("CSALC_YUBIKEY_FILE", File);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CSALC_YUBIKEY_FILE", null);
            // File.Delete does not throw when the file was never written.
            System.IO.File.Delete(File);
        }

        /// <summary>The identity line (aes, publicid …) the key was programmed with.</summary>
        public byte[] Identity(string name)
        {
            // Takes the one line beginning with the name and a space and hex-decodes the rest;
            // Single throws if that line is missing or repeated, for example before Program has
            // run.
            return Hex.Decode(System.IO.File.ReadAllLines(File).Single(l => l.StartsWith(name + " ")).Substring(name.Length + 1));
        }

        /// <summary>Programs the key with fresh secrets as the window does (16-byte public ID).</summary>
        public uint Program(Client client)
        {
            uint serial;
            // Each call writes new random secrets of 16, 16, 6 and 20 bytes, so identities read
            // before a Program call no longer match the key after it; the serial returned is the
            // one seeded in the file, as the 4711 check shows.
            Assert.Equal(Client.YKLIB_RC.YKLIB_OK, client.ProgramYubiKeyInst(Hex.Encode(RandomBytes(16)), Hex.Encode(RandomBytes(16)),
                Hex.Encode(RandomBytes(6)), Hex.Encode(RandomBytes(20)), out serial));
            return serial;
        }

        /// <summary>The OTP a press of the programmed key types.</summary>
        public string Press(int session)
        {
            // Built from the public ID and AES key as they stand in the file; callers pass
            // increasing session numbers for successive presses.
            return YubiOtp(Identity("publicid"), Identity("aes"), session, 0);
        }
    }

    public class EmulatedYubiKeyTests
    {
        /// <summary>
        /// A blank key reads KEY_UNCONFIGURED (the window programs it), a programmed one KEY_CONFIGURED
        /// (the window asks for a press) and its OTP has the length the window takes for a key
        /// set up for DrasaVio: (PublicIDLength 32 / 2 + 16) * 2.
        /// </summary>
        [Fact]
        public void TheWindowKeyStatesFollowTheKeyThroughProgrammingAndUnprogramming()
        {
            using (var key = new EmulatedKey())
            using (var client = new Client())
            {
                // No file has been written yet, so there is no key.
                Assert.Equal(Client.KeyState.KEY_NOT_FOUND, client.GetYubiKeyStateInst());
                // A file holding only a serial line reads as a blank key with that serial.
                File.WriteAllText(key.File, "4711\n");
                Assert.Equal(Client.KeyState.KEY_UNCONFIGURED, client.GetYubiKeyStateInst());
                Assert.Equal(4711u, Client.GetYubiKeySerial());
                Assert.Equal(4711u, key.Program(client));
                Assert.Equal(Client.KeyState.KEY_CONFIGURED, client.GetYubiKeyStateInst());
                // A public ID length of 32 gives 32 / 2 = 16 bytes, plus 16 more; at two
                // characters per byte that is (16 + 16) * 2 = 64 characters.
                Assert.Equal((32 / 2 + 16) * 2, key.Press(1).Length);
                Assert.Equal(Client.YKLIB_RC.YKLIB_OK, client.UnprogramYubiKeyInst());
                Assert.Equal(Client.KeyState.KEY_UNCONFIGURED, client.GetYubiKeyStateInst());
                // Content that is not a serial leaves the state undeterminable rather than not
                // found.
                File.WriteAllText(key.File, "unreadable\n");
                Assert.Equal(Client.KeyState.KEY_CANTTELL, client.GetYubiKeyStateInst());
            }
        }
    }

    /// <summary>
    /// The window's otpauth URI and QR code (ThoughtWorks encoder at QRUtil's version) decode
    /// back to the URI, and its code check (seven 30 s steps) holds the phone's code.
    /// </summary>
    public class OathEnrolmentTests
    {
        [Theory]
        [InlineData("online", 6, false)]
        [InlineData("offline", 8, true)]
        public void TheQrCodeDecodesToTheOtpauthUri(string netPart, int digits, bool sha256)
        {
            byte[] secret = RandomBytes(20);
            // UrlEncode turns a space into "+" and the backslash into %5c; replacing "+" yields
            // the %20 form that the StartsWith check below expects.
            string encodedUser = HttpUtility.UrlEncode("EXAMPLE\\alice " + netPart).Replace("+", "%20");
            string uri = $"otpauth://totp/{encodedUser}?secret={Base32Encoding.ToString(secret)}&issuer=EXAMPLE%20{netPart}"
                + (sha256 ? "&algorithm=SHA256" : "") + (digits == 8 ? "&digits=8" : "");
            Bitmap image = new ThoughtWorks.QRCode.Codec.QRCodeEncoder
            {
                QRCodeEncodeMode = ThoughtWorks.QRCode.Codec.QRCodeEncoder.ENCODE_MODE.BYTE,
                QRCodeScale = 3,
                QRCodeErrorCorrect = ThoughtWorks.QRCode.Codec.QRCodeEncoder.ERROR_CORRECTION.M,
                QRCodeVersion = Melvator.DrasaVio.Util.QRUtil.VersionForString(uri)
            }.Encode(uri);
            Assert.Equal(uri, new ZXing.BarcodeReader().Decode(image).Text);
            Assert.StartsWith("otpauth://totp/EXAMPLE%5c" + "alice%20" + netPart + "?secret=", uri);

            ITOTP totp = sha256 ? (ITOTP)new TOTPSHA256(0, 30) : new TOTP(0, 30);
            DateTime now = DateTime.UtcNow;
            // i runs from -3 to 3, giving seven codes at now - 90 s through now + 90 s in 30 s
            // steps.
            var accepted = Enumerable.Range(-3, 7).Select(i => totp.GenerateTOTP(secret, now.AddSeconds(30 * i), out _, digits)).ToList();
            // now - 89 s falls in the same 30 s step as now - 90 s or as now - 60 s, depending on
            // where now sits in its step; either way the code is in the list.
            Assert.Contains(totp.GenerateTOTP(secret, now.AddSeconds(-89), out _, digits), accepted);
            // now + 120 s is exactly one step past now + 90 s, so it always lands outside the
            // seven accepted steps.
            Assert.DoesNotContain(totp.GenerateTOTP(secret, now.AddSeconds(120), out _, digits), accepted);
        }
    }

    /// <summary>
    /// DrasaVioOperations' requests through the client library and the LSA stand-in to the
    /// service's socket.
    /// </summary>
    [Collection("Service")]
    public class DrasaVioOperationsTests
    {
        /// <summary>
        /// This flat name is passed as the partition to every operation below.
        /// </summary>
        static readonly string Domain = DomainConfigUtil.GetDomainInfo().DomainNameFlat;
        static DrasaVioOperations Operations { get { return DrasaVioOperations.Instance; } }
        readonly ServiceFixture service;

        public DrasaVioOperationsTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Sends one validation request through a fresh Client; with no types given the restriction
        /// list is empty.
        /// </summary>
        static DrasaVioValidationStatus Validate(string otp, params DrasaVioTokenType[] restrictTo)
        {
            using (var client = new Client())
            {
                return client.ProcessRequest(new DrasaVioInfrastructureRequest
                {
                    ValidationRequestMessage = new DrasaVioValidationRequest { OtpString = otp, RestrictToTokenTypes = restrictTo.ToList() }
                }).ValidationResponseMessage.Status;
            }
        }

        [Fact]
        public void PartitionSettingsAreReadWithTheirDefaults()
        {
            // Only DefaultOathAlgorithm is served here; the other two names fall back to the
            // defaults passed in.
            service.Serve("DefaultOathAlgorithm", "OATHSHA256");
            Assert.Equal("OATHSHA256", Operations.GetPartitionSetting(Domain, "DefaultOathAlgorithm", "SHA1"));
            Assert.Equal("32", Operations.GetPartitionSetting(Domain, "PublicIDLength", "32"));
            Assert.Equal("0", Operations.GetPartitionSetting(Domain, "OathOTPLength", "0"));
        }

        /// <summary>
        /// Without a bootstrap group nobody is in it; with one, a user whose groups can't be read
        /// stays Unchecked (the window's "can't determine" error).
        /// </summary>
        [Fact]
        public void TheGroupCheckAnswersFromTheBootstrapGroup()
        {
            Assert.Equal(DrasaVioIsDrasaVioUserStatus.No, Operations.IsDrasaVioUser(Domain, "nosuchuser", false));
            service.Serve("BootstrapGroup", "S-1-5-32-545");
            Assert.Equal(DrasaVioIsDrasaVioUserStatus.Unchecked, Operations.IsDrasaVioUser(Domain, "nosuchuser", false));
            Assert.False(DrasaVioIsDrasaVioUserStatus.Unchecked.AnyYes());
            Assert.True(DrasaVioIsDrasaVioUserStatus.BootstrapMember.AnyYes());
        }

        [Fact]
        public void AProgrammedYubiKeyIsProvisionedListedAndValidates()
        {
            // A random suffix keeps each test's user distinct in the shared store.
            string user = "spyk-" + NewId();
            Assert.Empty(Operations.ListTokens(Domain, user));
            using (var key = new EmulatedKey())
            using (var client = new Client())
            {
                // The seeded serial comes back from Program and is listed as the token's
                // description.
                File.WriteAllText(key.File, "4712\n");
                uint serial = key.Program(client);
                Operations.ProvisionYubiKey(Domain, user, "password", serial, key.Identity("publicid"), key.Identity("aes"),
                    key.Identity("crsecret"), false);
                var token = Operations.ListTokens(Domain, user).Single();
                Assert.Equal(DrasaVioTokenType.YubKOTP, token.TokenType);
                Assert.Equal("4712", token.Description);
                Assert.Equal(DrasaVioValidationStatus.Success, Validate(key.Press(1)));
            }
        }

        /// <summary>
        /// A key already in the store with no owner is associated by its OTP; again, or a key the
        /// store does not know (the window then offers to overwrite the key: "GeneralError"), is
        /// refused.
        /// </summary>
        [Fact]
        public void AKeyIsAssociatedByItsOtpOnlyOnce()
        {
            string user = "spas-" + NewId();
            byte[] publicId = RandomBytes(16), aesKey = RandomBytes(16);
            // The key is stored under its public ID hash, with its AES key wrapped under a key
            // made from the public ID and its counter at 0; no user or domain is set, so it has no
            // owner.
            service.Store.CreateDrasaVioKey(CryptoUtil.GetPublicIDHash(publicId), new DrasaVioKey
            {
                OtpCounter = 0, AesKey = Hex.Encode(CryptoUtil.WrapAes128KeyWithAes128(aesKey, new AesKey(publicId))),
            }, DrasaVioKey.Fields.AesKey | DrasaVioKey.Fields.OtpCounter);
            // Associates with session 1; the validation after it uses session 2, and the refused
            // attempt uses session 3.
            Operations.ProvisionYubiKey(Domain, user, "password", YubiOtp(publicId, aesKey, 1, 0), false);
            Assert.Equal(DrasaVioValidationStatus.Success, Validate(YubiOtp(publicId, aesKey, 2, 0)));
            Assert.Equal("Provisioning failed: ALREADY_PROVISIONED/AlreadyAssociated", Assert.Throws<ProvisionTokenException>(
                () => Operations.ProvisionYubiKey(Domain, "other", "password", YubiOtp(publicId, aesKey, 3, 0), false)).Message);
            // A random public ID gives an OTP for a key the store has no entry for.
            Assert.Contains("GeneralError", Assert.Throws<ProvisionTokenException>(
                () => Operations.ProvisionYubiKey(Domain, user, "password", YubiOtp(RandomBytes(16), aesKey, 1, 0), false)).Message);
        }

        /// <summary>
        /// An offline token is checked only when the offline logon asks for its kind.
        /// </summary>
        [Theory]
        [InlineData(true, DrasaVioTokenType.OATHTOTP)]
        [InlineData(false, DrasaVioTokenType.OATHHOTP)]
        public void AnOathTokenIsProvisionedAndValidatesWithItsCurrentCode(bool online, DrasaVioTokenType listedAs)
        {
            string user = "spoa-" + NewId();
            byte[] secret = RandomBytes(20);
            // The online flag alone picks the listed type: true lists OATHTOTP and false lists
            // OATHHOTP, with a 30 s step and SHA1 in both cases.
            Operations.ProvisionOATH(Domain, user, "password", Domain + "\\" + user, secret, 30, online, false, DrasaVioKey.TokenAlgorithmType.OATHSHA1);
            Assert.Equal(listedAs, Operations.ListTokens(Domain, user).Single().TokenType);
            // The service reads the OTP length from this cache value; the finally block removes it
            // so that tests run afterwards do not inherit it.
            RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, DataStoreCachingSettings.CACHE_SUBKEY, "OathOTPLength", "6");
            try
            {
                // The OTP takes the form user, a hyphen, then the current 6-digit code, and the
                // request is restricted to the type the token was listed as.
                Assert.Equal(DrasaVioValidationStatus.Success, Validate(user + "-" + new TOTP(0, 30).GenerateTOTP(secret, DateTime.UtcNow, out _, 6), listedAs));
            }
            finally
            {
                // Passing false to DeleteValue means a value that is already gone causes no
                // exception.
                using (var key = Registry.LocalMachine.OpenSubKey(RegistryUtilities.SETTINGS_PATH + "\\" + DataStoreCachingSettings.CACHE_SUBKEY, true))
                    key.DeleteValue("OathOTPLength", false);
            }
        }
    }
}
