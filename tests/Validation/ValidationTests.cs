/*
 * Sends validation, lookup and HMAC requests to the running service of the shared ServiceFixture,
 * through service.Send or, in two tests, SendOnSocket. Keys are seeded straight into the
 * RegistryDataStore under fresh random user names, so tests in the Service collection do not see
 * each other's keys. YubiOtp builds the token itself, CRC and AES block included, so each test
 * picks the session and use counters and the encryption key; OATH codes come from TOTP at the
 * current time. Setting writes and removes values in the registry's settings cache, and every test
 * that sets one removes it in a finally block so later tests see the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Melvator.Configuration;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.WindowsRegistry;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service.MessageHandlers;
using Melvator.DrasaVio.Service.Settings;
using Melvator.Oath;
using Melvator.Security;
using Melvator.Util;
using Melvator.YubiAuth;
using Microsoft.Win32;
using Xunit;
using static Security.Tests.Handlers.HandlerTestKit;

namespace Security.Tests.Validation
{
    /// <summary>
    /// The validation, lookup and offline HMAC requests through the service's dispatch, with OTPs
    /// built from keys and secrets the tests seed.
    /// </summary>
    [Collection("Service")]
    public class ValidationTests
    {
        /// <summary>
        /// Flat name of the machine's domain, given to every seeded key and hash.
        /// </summary>
        static readonly string Domain = DomainConfigUtil.GetDomainInfo().DomainNameFlat;
        /// <summary>
        /// The 20-byte SHA1 secret; the SHA256 case repeats it up to 32 bytes.
        /// </summary>
        static readonly byte[] Sha1Secret = System.Text.Encoding.ASCII.GetBytes("12345678901234567890");
        readonly ServiceFixture service;
        readonly RegistryDataStore store;

        public ValidationTests(ServiceFixture service)
        {
            this.service = service;
            store = service.Store;
        }

        /// <summary>A YubiKey OTP: the public ID, then the AES-encrypted token (private ID 010203040506).</summary>
        internal static string YubiOtp(byte[] publicId, byte[] aesKey, int session, int use)
        {
            // Token layout: six private-ID bytes, the session counter low byte first, three fixed
            // bytes, the use counter cut to one byte, two fixed bytes, and two bytes left for the
            // CRC.
            byte[] t = { 1, 2, 3, 4, 5, 6, (byte)session, (byte)(session >> 8), 0x11, 0x22, 0x33, (byte)use, 0x5a, 0xa5, 0, 0 };
            // CRC-16 with initial value 0xFFFF and the reflected polynomial 0x8408, computed bit
            // by bit over the first 14 bytes.
            int crc = 0xFFFF;
            for (int i = 0; i < 14; i++)
            {
                crc ^= t[i];
                for (int b = 0; b < 8; b++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
            }
            // The complement of the CRC fills the last two bytes, low byte first.
            t[14] = (byte)~crc;
            t[15] = (byte)(~crc >> 8);
            using (var aes = Aes.Create())
            {
                // ECB without padding encrypts exactly the one 16-byte block; the result is the
                // modhex public ID followed by the modhex token, 32 characters each for a 16-byte
                // ID.
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = aesKey;
                return ModHexOf(publicId) + ModHexOf(aes.CreateEncryptor().TransformFinalBlock(t, 0, 16));
            }
        }

        /// <summary>Sets (or with null removes) a setting in the service's settings cache.</summary>
        static void Setting(string name, string value)
        {
            // Values go into the cache subkey under the settings path; a removal passes false, so
            // deleting a value that is not there raises no error.
            if (value != null)
                RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, DataStoreCachingSettings.CACHE_SUBKEY, name, value);
            else
                using (var key = Registry.LocalMachine.OpenSubKey(RegistryUtilities.SETTINGS_PATH + "\\" + DataStoreCachingSettings.CACHE_SUBKEY, true))
                    key.DeleteValue(name, false);
        }

        byte[] SeedYubiKey(string user, byte[] aesKey, string domain = null)
        {
            // The AES key is wrapped with the random public ID itself as key-encryption key, and
            // the record is stored under the ID's hash, so the ID an OTP carries is what finds the
            // record and unwraps its key.
            byte[] publicId = RandomBytes(16);
            store.CreateDrasaVioKey(CryptoUtil.GetPublicIDHash(publicId), new DrasaVioKey
            {
                Username = user, Domain = domain ?? Domain, OtpCounter = 0,
                AesKey = Hex.Encode(CryptoUtil.WrapAes128KeyWithAes128(aesKey, new AesKey(publicId))),
            }, DrasaVioKey.Fields.All);
            return publicId;
        }

        DrasaVioValidationResponse Validate(string otp, Action<DrasaVioValidationRequest> more = null)
        {
            var request = new DrasaVioValidationRequest { OtpString = otp };
            // Lets a caller set more request fields, such as the strategy and source IP, before
            // sending.
            more?.Invoke(request);
            var reply = service.Send(new DrasaVioMessage { ValidationRequestMessage = request });
            // A transport or dispatch error fails the test here, so callers only check validation
            // statuses.
            Assert.Null(reply.ErrorMessage);
            return reply.ValidationResponseMessage;
        }

        DrasaVioLookupResponse Lookup(DrasaVioLookupRequest request)
        {
            var reply = service.Send(new DrasaVioMessage { LookupRequestMessage = request });
            Assert.Null(reply.ErrorMessage);
            return reply.LookupResponseMessage;
        }

        [Fact]
        public void AYubiKeyOtpIsAcceptedOnceForItsOwnerAndLaterSessionsPass255()
        {
            string user = "yk-" + NewId();
            byte[] aesKey = RandomBytes(16);
            byte[] publicId = SeedYubiKey(user, aesKey);
            store.CreateHash(new DrasaVioHash { Username = user, Domain = Domain, PasswordHash = "00ff" });
            string first = YubiOtp(publicId, aesKey, 1, 0);

            // The first OTP goes over the socket, the later ones through Send.
            var accepted = SendOnSocket(new DrasaVioMessage { ValidationRequestMessage = new DrasaVioValidationRequest { OtpString = first } }).ValidationResponseMessage;
            Assert.Equal(DrasaVioValidationStatus.Success, accepted.Status);
            Assert.Equal(Domain + "\\" + user, accepted.Domain + "\\" + accepted.Username);
            // The decrypted private ID is the six fixed bytes YubiOtp puts in every token.
            Assert.Equal("010203040506", Hex.Encode(accepted.PrivateId));
            Assert.Equal(DrasaVioUserType.Local, accepted.UserType);
            Assert.Equal(DrasaVioValidationStatus.Replay, Validate(first).Status);
            // A known public ID with a token under another AES key fails its CRC, which makes it
            // an invalid OTP rather than an unknown one.
            Assert.Equal(DrasaVioValidationStatus.InvalidOtpSuppliedClientError, Validate(YubiOtp(publicId, RandomBytes(16), 2, 0)).Status);
            // An unknown public ID finds no record at all.
            Assert.Equal(DrasaVioValidationStatus.NoMatchingRecord, Validate(YubiOtp(RandomBytes(16), aesKey, 2, 0)).Status);
            // Session 255 and then session 256 both pass, so the comparison carries past the low
            // session byte; session 255 afterwards, even with use 7, is older than 256 and counts
            // as a replay.
            Assert.Equal(DrasaVioValidationStatus.Success, Validate(YubiOtp(publicId, aesKey, 255, 0)).Status);
            Assert.Equal(DrasaVioValidationStatus.Success, Validate(YubiOtp(publicId, aesKey, 256, 0)).Status);
            Assert.Equal(DrasaVioValidationStatus.Replay, Validate(YubiOtp(publicId, aesKey, 255, 7)).Status);
            // The expected counter works out to 1 << 8 = 256: session 256 with its two bytes
            // swapped is 1, shifted left past the use counter, which is 0.
            Assert.Equal((256 >> 8 | (256 & 0xFF) << 8) << 8, store.RetrieveDrasaVioKey(CryptoUtil.GetPublicIDHash(publicId), DrasaVioKey.Fields.OtpCounter).OtpCounter);
        }

        [Theory]
        [InlineData(false, 6)]
        [InlineData(true, 8)]
        public void AnOathCodeIsAcceptedOnceWithinTheDriftWindowAndTheDriftIsStored(bool sha256, int digits)
        {
            string user = "oath-" + NewId(), id = NewId();
            // The SHA256 secret repeats the SHA1 secret and keeps the first 32 bytes.
            byte[] secret = sha256 ? Sha1Secret.Concat(Sha1Secret).Take(32).ToArray() : Sha1Secret;
            store.CreateDrasaVioKey(id, new DrasaVioKey
            {
                Username = user, Domain = Domain, OathSecret = Hex.Encode(secret), OathDrift = 0, OathInterval = 30,
                TokenAlgorithm = sha256 ? DrasaVioKey.TokenAlgorithmType.OATHSHA256 : DrasaVioKey.TokenAlgorithmType.OATHSHA1,
            }, DrasaVioKey.Fields.All);
            ITOTP totp = sha256 ? (ITOTP)new TOTPSHA256(0, 30) : new TOTP(0, 30);
            // code(n) is the code n steps of 30 seconds from now.
            Func<int, string> code = steps => totp.GenerateTOTP(secret, DateTime.UtcNow.AddSeconds(30 * steps), out _, digits);
            // The service is told the code length; the finally block removes the setting again.
            Setting("OathOTPLength", digits.ToString());
            try
            {
                string now = code(0);
                var accepted = Validate(user + "-" + now);
                Assert.Equal(DrasaVioValidationStatus.Success, accepted.Status);
                Assert.Equal(DrasaVioUserType.Remote, accepted.UserType);
                Assert.Equal(DrasaVioValidationStatus.Replay, Validate(user + "-" + now).Status);
                // One more than the right code, padded and cut to the digit count: with six
                // digits, 999999 becomes 1000000 and then 100000.
                string wrong = (long.Parse(now) + 1).ToString().PadLeft(digits, '0').Substring(0, digits);
                Assert.Equal(DrasaVioValidationStatus.InvalidOtpSuppliedClientError, Validate(user + "-" + wrong).Status);
                // A code two steps ahead still falls within the service's drift window and is
                // accepted; the stored drift is read back right after.
                Assert.Equal(DrasaVioValidationStatus.Success, Validate(user + "-" + code(2)).Status);
                Assert.Equal(1, store.RetrieveDrasaVioKey(id, DrasaVioKey.Fields.OathDrift).OathDrift);
            }
            finally
            {
                Setting("OathOTPLength", null);
            }
        }

        [Fact]
        public void AReplayWindowAdmitsTheSameOtpFromItsSourceOnlyAndTheFactoryThreadCleansItUp()
        {
            byte[] aesKey = RandomBytes(16);
            byte[] publicId = SeedYubiKey("rw-" + NewId(), aesKey);
            // A separate factory, so the cleanup interval and debug logging apply to it alone;
            // registered on service.Core below, it serves the validation requests that follow.
            var factory = new StandardValidationHandlerFactory();
            factory.Configure(new DictionaryConfiguration { ["OtpReplayWindowCleanupInterval"] = "100" });
            // Made before registration and before any cleanup cycle, and used again near the end
            // through FirstThen.
            IMessageHandler early = factory.CreateNewMessageHandler(null);
            service.Core.AddHandlerFactory(typeof(DrasaVioValidationRequest), factory);
            // The cleanup message is logged at debug level, so the factory's logger is lowered to
            // Debug here and set back to null, inheriting again, in the finally block.
            var factoryLog = (Logger)LogManager.GetLogger(typeof(StandardValidationHandlerFactory)).Logger;
            factoryLog.Level = Level.Debug;
            var settings = new Dictionary<string, string> { ["ReplayName_0"] = "apps", ["ReplayMS_0"] = "3000", ["ReplayIPRangesPermission_0"] = "192.0.2.0/24" };
            foreach (var s in settings) Setting(s.Key, s.Value);
            // Asks for a replay window from a source inside that range.
            Action<DrasaVioValidationRequest> fromApp = r => { r.Strategy = DrasaVioValidationStrategy.ValidateAndOpenReplayWindow; r.SourceIP = new byte[] { 192, 0, 2, 5 }; };
            try
            {
                string otp = YubiOtp(publicId, aesKey, 1, 0);
                Assert.Equal(DrasaVioValidationStatus.Success, Validate(otp, fromApp).Status);
                // Within the window, the same OTP from the same range passes again.
                Assert.Equal(DrasaVioValidationStatus.Success, Validate(otp, fromApp).Status);
                // A source outside the range, and a request with neither strategy nor source, are
                // both replays.
                Assert.Equal(DrasaVioValidationStatus.Replay, Validate(otp, r => { fromApp(r); r.SourceIP = new byte[] { 198, 51, 100, 1 }; }).Status);
                Assert.Equal(DrasaVioValidationStatus.Replay, Validate(otp).Status);
                // A new OTP of a key with open windows closes them under the read lock (Locker).
                string next = YubiOtp(publicId, aesKey, 1, 1);
                Assert.Equal(DrasaVioValidationStatus.Success, Validate(next, fromApp).Status);
                // 3500 ms outlasts the 3000 ms window; by then only the window of next is still
                // open, so exactly one window is cleaned up.
                var events = Logged(() => Thread.Sleep(3500));
                Assert.Contains(events, e => e.RenderedMessage.StartsWith("Cleaned up 1 replay windows"));
                // With that window gone, next is a replay again.
                Assert.Equal(DrasaVioValidationStatus.Replay, Validate(next, fromApp).Status);
                // A handler made before those cleanup cycles shares the windows it opens with the later ones.
                service.Core.AddHandlerFactory(typeof(DrasaVioValidationRequest), new FirstThen { First = early, Then = factory });
                string last = YubiOtp(publicId, aesKey, 1, 2);
                // The first of these two requests goes through early, the second through a handler
                // from factory.
                Assert.Equal(DrasaVioValidationStatus.Success, Validate(last, fromApp).Status);
                Assert.Equal(DrasaVioValidationStatus.Success, Validate(last, fromApp).Status);
            }
            finally
            {
                foreach (var s in settings) Setting(s.Key, null);
                factoryLog.Level = null;
            }
        }

        /// <summary>Hands out a given handler once, then the factory's.</summary>
        sealed class FirstThen : IMessageHandlerFactory
        {
            public IMessageHandler First;
            public IMessageHandlerFactory Then;

            public IMessageHandler CreateNewMessageHandler(Melvator.DrasaVio.IAuthContext context)
            {
                // First is handed out once and then cleared, so every later call goes to Then.
                IMessageHandler handler = First ?? Then.CreateNewMessageHandler(context);
                First = null;
                return handler;
            }
        }

        [Theory]
        [InlineData("cbdefghijkl")]
        [InlineData("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx")]
        [InlineData("")]
        public void AMalformedOrEmptyOtpIsAnInvalidOtpAndNotALookup(string otp)
        {
            Assert.Equal(DrasaVioValidationStatus.InvalidOtpSuppliedClientError, Validate(otp).Status);
            // The lookup is tried only on non-empty text, where it must be refused as an invalid
            // protocol.
            if (otp.Length > 0)
                Assert.Equal(DrasaVioLookupStatus.InvalidProtocol, Lookup(new DrasaVioLookupRequest { OtpString = otp }).Status);
        }

        [Fact]
        public void TheOwnerOfAnOtpPublicIdOrUserNameIsFoundUnlessUnknownOrDisabled()
        {
            string user = "lk-" + NewId();
            byte[] aesKey = RandomBytes(16);
            byte[] publicId = SeedYubiKey(user, aesKey);
            // A key whose domain carries the -Disabled suffix; lookups by its OTP or by its user
            // name find nothing.
            byte[] disabled = SeedYubiKey(user + "d", aesKey, Domain + "-Disabled");
            // An OATH key, found through the user-name-dash-code form of OTP.
            store.CreateDrasaVioKey(NewId(), new DrasaVioKey { Username = user + "o", Domain = Domain, OathSecret = Hex.Encode(Sha1Secret) }, DrasaVioKey.Fields.All);

            // The public ID followed by 32 filler characters; with the PublicId scope only the ID
            // part is looked up.
            var byOtp = Lookup(new DrasaVioLookupRequest { OtpString = ModHexOf(publicId) + new string('c', 32), Scope = DrasaVioLookupScope.PublicId });
            Assert.Equal(DrasaVioLookupStatus.Success, byOtp.Status);
            Assert.Equal(Domain + "\\" + user, byOtp.Domain + "\\" + byOtp.Username);
            Assert.Equal(DrasaVioLookupStatus.Success, Lookup(new DrasaVioLookupRequest { OtpString = user + "o-123456" }).Status);
            Assert.Equal(DrasaVioLookupStatus.Success, Lookup(new DrasaVioLookupRequest { Username = user, Domain = Domain }).Status);
            // A full OTP given as the user name still resolves to the key's owner.
            Assert.Equal(user, Lookup(new DrasaVioLookupRequest { Username = YubiOtp(publicId, aesKey, 1, 0) }).Username);
            Assert.Equal(DrasaVioLookupStatus.FailureUnknownPublicId, Lookup(new DrasaVioLookupRequest { OtpString = YubiOtp(RandomBytes(16), aesKey, 1, 0) }).Status);
            Assert.Equal(DrasaVioLookupStatus.FailureUnknownPublicId, Lookup(new DrasaVioLookupRequest { OtpString = YubiOtp(disabled, aesKey, 1, 0) }).Status);
            Assert.Equal(DrasaVioLookupStatus.FailureUnknownPublicId, Lookup(new DrasaVioLookupRequest { Username = user + "d" }).Status);
        }

        [Fact]
        public void AnOfflineChallengeIsAnsweredWithEachKeysHmacAndTheGlobalOfflineTokens()
        {
            string user = "hm-" + NewId();
            // A key with a challenge secret and serial number, and a GLOBAL_OATH_TOTP key for the
            // same user; Seed returns the ID each key is stored under, which the response carries
            // back.
            string yubi = store.Seed(new DrasaVioKey { Username = user, Domain = Domain, ChallengeSecret = Hex.Encode(Sha1Secret), SerialNumber = 4711 });
            string global = store.Seed(new DrasaVioKey { Username = user, Domain = Domain, TokenType = DrasaVioKey.TokenTypes.GLOBAL_OATH_TOTP, OathSecret = Hex.Encode(Sha1Secret), OathInterval = 30, DescriptiveID = "laptop" });
            byte[] challenge = RandomBytes(32);
            Func<string, byte[], DrasaVioGetHmacResponsesResponse> ask = (username, c) => SendOnSocket(new DrasaVioMessage
            {
                GetHmacResponsesRequestMessage = new DrasaVioGetHmacResponsesRequest { Username = username, Domain = Domain, Challenge = c }
            }).GetHmacResponsesResponseMessage;

            var answer = ask(user, challenge);
            Assert.Equal(DrasaVioGetHmacResponsesStatus.CHALLENGE_RESPONED, answer.Status);
            // Only the key with a challenge secret answers, with its serial, its ID and the
            // HMAC-SHA1 of the challenge under that secret.
            var pair = Assert.Single(answer.HmacResponsePairs);
            Assert.Equal((4711L, yubi), (pair.SerialNumber, pair.PublicId));
            Assert.Equal(new HMACSHA1(Sha1Secret).ComputeHash(challenge), pair.Response);
            // The global TOTP key comes back as the one offline token, with its descriptive ID and
            // OATH secret.
            var offline = Assert.Single(answer.OfflineTokens);
            Assert.Equal((global, "laptop", Hex.Encode(Sha1Secret)), (Hex.Encode(offline.PublicId), offline.DescriptiveID, Hex.Encode(offline.OathSecret)));
            // A 64-byte challenge is refused, while the 32-byte one was answered.
            Assert.Equal(DrasaVioGetHmacResponsesStatus.ERROR_INVALID_CHALLENGE, ask(user, new byte[64]).Status);
            Assert.Equal(DrasaVioGetHmacResponsesStatus.ERROR_UNKNOWN_USER, ask(user + "x", challenge).Status);
        }
    }
}
