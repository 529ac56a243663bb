/*
 * Drives provisioning through the running service's message dispatch, then checks the result with
 * the validation request or by reading the registry store directly. Tests in the Service
 * collection share one ServiceFixture, so every test works on fresh random public ids and on users
 * made unique by NewId, and any handler factory it swaps is put back. Legacy requests are sent
 * with no bootstrap operation. A second class starts its own service core against a directory
 * server to test bootstrap group membership, and it restores the registry policy, the cache
 * settings and the logging it changed.
 */
using System;
using System.Collections.Generic;
using log4net;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.ActiveDirectory;
using Melvator.DrasaVio.DataStore.WindowsRegistry;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service;
using Melvator.DrasaVio.Service.MessageHandlers;
using Melvator.DrasaVio.Service.Settings;
using Melvator.Oath;
using Melvator.Security;
using Melvator.Util;
using Melvator.YubiAuth;
using Microsoft.Win32;
using Security.Tests.ActiveDirectoryStore;
using Xunit;
using static Security.Tests.Handlers.HandlerTestKit;
using static Security.Tests.Validation.ValidationTests;
using TokenType = Melvator.DrasaVio.DataStore.DrasaVioKey.TokenTypes;

namespace Security.Tests.Provisioning
{
    /// <summary>
    /// The legacy provisioning request and the ProvisionToken request through the service's
    /// dispatch, each provisioned token then checked by the validation request.
    /// </summary>
    [Collection("Service")]
    public class ProvisioningTests
    {
        /// <summary>
        /// The flat name of the machine's own domain, used as the domain of every test user.
        /// </summary>
        static readonly string Domain = DomainConfigUtil.GetDomainInfo().DomainNameFlat;
        /// <summary>
        /// Legacy requests add the owner to the bootstrap group unless told otherwise, and the
        /// registry store cannot do that, so the shared-service tests pass None.
        /// </summary>
        const DrasaVioBootstrapOperation NoBootstrap = DrasaVioBootstrapOperation.None;
        readonly ServiceFixture service;
        readonly RegistryDataStore store;

        public ProvisioningTests(ServiceFixture service)
        {
            this.service = service;
            store = service.Store;
        }

        /// <summary>
        /// Both provisioning helpers assert that no protocol-level error came back, so a failed
        /// dispatch fails the test here and not later as a null response.
        /// </summary>
        DrasaVioProvisionResponse Provision(DrasaVioProvisionRequest request)
        {
            var reply = service.Send(new DrasaVioMessage { ProvisionRequestMessage = request });
            Assert.Null(reply.ErrorMessage);
            return reply.ProvisionResponseMessage;
        }

        DrasaVioProvisionStatus ProvisionToken(DrasaVioProvisionTokenRequest request)
        {
            var reply = service.Send(new DrasaVioMessage { ProvisionTokenRequestMessage = request });
            Assert.Null(reply.ErrorMessage);
            return reply.ProvisionTokenResponseMessage.Status;
        }

        /// <summary>
        /// The protection key is passed only for keys that were re-encrypted under one. The token
        /// types are restricted when a test must validate a particular OATH type.
        /// </summary>
        DrasaVioValidationResponse Validate(string otp, byte[] protectionKey = null, TokenType? type = null)
        {
            var request = new DrasaVioValidationRequest { OtpString = otp, AesProtectionKey = protectionKey };
            if (type != null)
                request.RestrictToTokenTypes = new List<TokenType> { type.Value };
            return service.Send(new DrasaVioMessage { ValidationRequestMessage = request }).ValidationResponseMessage;
        }

        /// <summary>
        /// The legacy request takes the OTP as raw bytes, so the ModHex OTP string is decoded
        /// first.
        /// </summary>
        static byte[] OtpBytes(byte[] publicId, byte[] aesKey, int session, int use)
        {
            return ModHex.Decode(YubiOtp(publicId, aesKey, session, use), ModHexClass.ModHex);
        }

        /// <summary>
        /// Uses drift 0, a 30-second interval and 6 digits, which match what the OATH tests
        /// provision; the flag picks the SHA-256 variant, and the out value is discarded.
        /// </summary>
        static string Totp(byte[] secret, bool sha256)
        {
            return (sha256 ? (ITOTP)new TOTPSHA256(0, 30) : new TOTP(0, 30)).GenerateTOTP(secret, DateTime.UtcNow, out _, 6);
        }

        /// <summary>A YubiKey token stored by the legacy request, not yet owned by anyone.</summary>
        byte[] Unassigned(byte[] aesKey)
        {
            // No username is sent, so the key is stored without an owner.
            byte[] publicId = RandomBytes(16);
            Assert.Equal(DrasaVioProvisionStatus.SUCCESS, Provision(new DrasaVioProvisionRequest { PublicId = publicId, AesKey = aesKey, BootstrapOperation = NoBootstrap }).Status);
            return publicId;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ANewYubiKeyIsStoredWrappedUnderItsPublicIdAndItsOtpsValidate(bool legacy)
        {
            string user = "yk-" + NewId();
            byte[] publicId = RandomBytes(16), aesKey = RandomBytes(16), secret = RandomBytes(20);
            // The legacy request and the ProvisionToken request carry the same key material, so
            // both arms must leave the same record behind.
            var status = legacy
                ? Provision(new DrasaVioProvisionRequest { PublicId = publicId, AesKey = aesKey, ChallengeResponseSecret = secret, SerialNumber = 4711, Username = user, Domain = Domain, BootstrapOperation = NoBootstrap }).Status
                : ProvisionToken(new DrasaVioProvisionTokenRequest { TokenType = TokenType.Yubi, PublicId = publicId, AesKey = aesKey, ChallengeResponseSecret = secret, SerialNumber = 4711, Username = user, Domain = Domain });
            Assert.Equal(DrasaVioProvisionStatus.Ok, status);

            // Records are found by the hash of the public id, not by the id itself.
            DrasaVioKey stored = store.RetrieveDrasaVioKey(CryptoUtil.GetPublicIDHash(publicId), DrasaVioKey.Fields.All);
            // The AES key is stored as the hex of the key wrapped under an AES key made from the
            // public id, so the test unwraps it with that id and compares the plain bytes.
            using (AesKey unwrapped = CryptoUtil.UnwrapAes128KeyWithAes128(Hex.Decode(stored.AesKey), 16, new AesKey(publicId)))
            {
                unwrapped.Unprotect();
                Assert.Equal(aesKey, unwrapped.KeyBytes);
            }
            // The challenge secret is kept as hex, the serial is kept as given, and the OTP
            // counter starts at 0.
            Assert.Equal(Hex.Encode(secret) + " 4711 0", stored.ChallengeSecret + " " + stored.SerialNumber + " " + stored.OtpCounter);

            var accepted = SendOnSocket(new DrasaVioMessage { ValidationRequestMessage = new DrasaVioValidationRequest { OtpString = YubiOtp(publicId, aesKey, 1, 0) } }).ValidationResponseMessage;
            Assert.Equal(DrasaVioValidationStatus.Success, accepted.Status);
            // The same fixed private id is expected here and from INIT_AND_ASSOCIATE in the next
            // test.
            Assert.Equal(user + " 010203040506", accepted.Username + " " + Hex.Encode(accepted.PrivateId));
        }

        [Fact]
        public void AnUnassignedKeyIsAssociatedOnceAndInitAndAssociateReturnsItsPrivateId()
        {
            string user = "as-" + NewId();
            byte[] aesKey = RandomBytes(16), publicId = Unassigned(aesKey);
            // Every call presents the session 1, use 0 OTP of the given key and the password hash
            // bytes 0x12 0x34.
            Func<DrasaVioProvisionSubType, byte[], string, DrasaVioProvisionResponse> associate = (subType, id, username) => Provision(new DrasaVioProvisionRequest
            {
                SubType = subType, PublicId = id, Username = username, Domain = Domain, BootstrapOperation = NoBootstrap,
                Otp = OtpBytes(id, aesKey, 1, 0), PasswordHash = new byte[] { 0x12, 0x34 },
            });

            Assert.Equal(DrasaVioProvisionStatus.SUCCESS, associate(DrasaVioProvisionSubType.ASSOCIATE, publicId, user).Status);
            Assert.Equal(user, Validate(YubiOtp(publicId, aesKey, 1, 0)).Username);
            // A key that already has an owner cannot be associated to a second user.
            Assert.Equal(DrasaVioProvisionStatus.ALREADY_PROVISIONED, associate(DrasaVioProvisionSubType.ASSOCIATE, publicId, user + "b").Status);
            Assert.Equal(DrasaVioProvisionStatus.KEY_NOT_FOUND, associate(DrasaVioProvisionSubType.ASSOCIATE, RandomBytes(16), user).Status);

            // INIT_AND_ASSOCIATE works on another unowned key, returns its private id and stores
            // the password hash; the bytes 0x12 0x34 come back from the store as the hex text
            // 1234.
            var initialised = associate(DrasaVioProvisionSubType.INIT_AND_ASSOCIATE, Unassigned(aesKey), user + "c");
            Assert.Equal(DrasaVioProvisionStatus.SUCCESS, initialised.Status);
            Assert.Equal("010203040506", Hex.Encode(initialised.PrivateId));
            Assert.Equal("1234", store.RetrieveHash(user + "c", Domain).PasswordHash);
        }

        [Fact]
        public void AnExistingYubiKeyIsAssociatedByItsOtpOnlyWhileUnowned()
        {
            string user = "ae-" + NewId();
            byte[] aesKey = RandomBytes(16), publicId = Unassigned(aesKey);
            // AssociateExisting identifies the key either from an OTP or from a public id; the
            // first call passes only the OTP.
            Func<string, byte[], DrasaVioProvisionStatus> associate = (otp, id) => ProvisionToken(new DrasaVioProvisionTokenRequest
            {
                TokenType = TokenType.Yubi, ProvisionType = DrasaVioProvisionTokenType.AssociateExisting, Otp = otp, PublicId = id, Username = user, Domain = Domain,
            });

            Assert.Equal(DrasaVioProvisionStatus.Ok, associate(YubiOtp(publicId, aesKey, 1, 0), null));
            // Use 1 of session 1 is a later OTP than the one used to associate, and it validates
            // as the new owner.
            Assert.Equal(user, Validate(YubiOtp(publicId, aesKey, 1, 1)).Username);
            Assert.Equal(DrasaVioProvisionStatus.AlreadyAssociated, associate(null, publicId));
            // An unknown public id is answered with BadParameter rather than a not-found status,
            // and so is an Okta token type sent with a public id.
            Assert.Equal(DrasaVioProvisionStatus.BadParameter, associate(null, RandomBytes(16)));
            Assert.Equal(DrasaVioProvisionStatus.BadParameter, ProvisionToken(new DrasaVioProvisionTokenRequest { TokenType = TokenType.Okta, PublicId = RandomBytes(16), Username = user, Domain = Domain }));
        }

        [Fact]
        public void OnlyTheKeysOwnerSetsReplacesOrRemovesThePasswordHash()
        {
            string user = "pw-" + NewId();
            byte[] publicId = RandomBytes(16), aesKey = RandomBytes(16);
            // The key is created already owned, so every later request is checked against this
            // owner.
            Provision(new DrasaVioProvisionRequest { PublicId = publicId, AesKey = aesKey, Username = user, Domain = Domain, BootstrapOperation = NoBootstrap });
            Func<byte[], string, byte[], DrasaVioProvisionStatus> setHash = (id, username, hash) => Provision(new DrasaVioProvisionRequest
            {
                PublicId = id, Otp = OtpBytes(publicId, aesKey, 1, 0), PasswordHash = hash, Username = username, Domain = Domain, BootstrapOperation = NoBootstrap,
            }).Status;

            Assert.Equal(DrasaVioProvisionStatus.SUCCESS, setHash(publicId, user, new byte[] { 0xab }));
            Assert.Equal(DrasaVioProvisionStatus.SUCCESS, setHash(publicId, user, new byte[] { 0xcd }));
            // A request naming another user is refused and leaves the stored hash unchanged, which
            // the next line confirms is still cd.
            Assert.Equal(DrasaVioProvisionStatus.LOGIN_FAILED, setHash(publicId, user + "x", new byte[] { 0xef }));
            Assert.Equal("cd", store.RetrieveHash(user, Domain).PasswordHash);
            Assert.Equal(DrasaVioProvisionStatus.KEY_NOT_FOUND, setHash(RandomBytes(16), user, new byte[] { 0xef }));
            // A null hash removes the stored hash entirely, so retrieval then gives null.
            Assert.Equal(DrasaVioProvisionStatus.SUCCESS, setHash(publicId, user, null));
            Assert.Null(store.RetrieveHash(user, Domain));
        }

        [Fact]
        public void ATokenInitialisedFromAnOtpKeepsItsCounterAndIsInitialisedOnce()
        {
            string user = "in-" + NewId();
            byte[] publicId = RandomBytes(16), aesKey = RandomBytes(16);
            // Every call presents the same OTP, session 5 use 2, together with the AES key it is
            // given.
            Func<byte[], DrasaVioProvisionStatus> initialise = key => Provision(new DrasaVioProvisionRequest
            {
                PublicId = publicId, AesKey = key, Otp = OtpBytes(publicId, aesKey, 5, 2), Username = user, Domain = Domain, BootstrapOperation = NoBootstrap,
            }).Status;

            // An AES key that does not decrypt the OTP is refused as invalid data and leaves the
            // token uninitialised, since the next call still succeeds.
            Assert.Equal(DrasaVioProvisionStatus.INVALID_DATA, initialise(RandomBytes(16)));
            Assert.Equal(DrasaVioProvisionStatus.SUCCESS, initialise(aesKey));
            // The token keeps the counter of the OTP it was initialised from: that same OTP is a
            // replay, while use 3 of session 5 is accepted.
            Assert.Equal(DrasaVioValidationStatus.Replay, Validate(YubiOtp(publicId, aesKey, 5, 2)).Status);
            Assert.Equal(DrasaVioValidationStatus.Success, Validate(YubiOtp(publicId, aesKey, 5, 3)).Status);
            Assert.Equal(DrasaVioProvisionStatus.ALREADY_PROVISIONED, initialise(aesKey));
        }

        [Fact]
        public void TheOwnerResetsAnAesKeyAndReEncryptsHisKeysButNotOnADomainController()
        {
            string user = "rs-" + NewId();
            // The key starts with a random AES key, and the owner's reset replaces it with newKey.
            byte[] publicId = RandomBytes(16), newKey = RandomBytes(16), protectionKey = RandomBytes(16);
            Provision(new DrasaVioProvisionRequest { PublicId = publicId, AesKey = RandomBytes(16), Username = user, Domain = Domain, BootstrapOperation = NoBootstrap });
            Func<string, DrasaVioProvisionStatus> reset = username => Provision(new DrasaVioProvisionRequest
            {
                PublicId = publicId, AesKey = newKey, Username = username, Domain = Domain, BootstrapOperation = NoBootstrap,
            }).Status;

            Assert.Equal(DrasaVioProvisionStatus.LOGIN_FAILED, reset(user + "x"));
            Assert.Equal(DrasaVioProvisionStatus.SUCCESS, reset(user));
            Assert.Equal(DrasaVioValidationStatus.Success, Validate(YubiOtp(publicId, newKey, 1, 0)).Status);
            // Re-encrypts the owner's keys. The current protection key is the public id itself,
            // the same key the stored AES key is wrapped under, and the update key becomes the new
            // protection key.
            Assert.Equal(DrasaVioProvisionStatus.SUCCESS, Provision(new DrasaVioProvisionRequest
            {
                PublicId = publicId, AesProtectionKey = publicId, UpdateAesProtectionKey = protectionKey, Username = user, Domain = Domain, BootstrapOperation = NoBootstrap,
            }).Status);
            // Session 2 moves past the session 1 OTP already accepted, and validation passes with
            // the new protection key.
            Assert.Equal(DrasaVioValidationStatus.Success, Validate(YubiOtp(publicId, newKey, 2, 0), protectionKey).Status);

            // The service fixture is shared by the whole collection, so the swapped handler
            // factory is restored in finally even when the assertion fails.
            service.Core.AddHandlerFactory(typeof(DrasaVioProvisionRequest), new DomainControllerProvisioningHandlerFactory());
            try
            {
                // With the domain controller handler, the owner's own reset is refused.
                Assert.Equal(DrasaVioProvisionStatus.LOGIN_FAILED, reset(user));
            }
            finally
            {
                service.Core.AddHandlerFactory(typeof(DrasaVioProvisionRequest), new StandardProvisioningMessageHandlerFactory());
            }
        }

        [Theory]
        [InlineData(TokenType.DRASAVIO_OTP)]
        [InlineData(TokenType.DRASAVIO_OTP_WINDOWS_OFFLINE_TOKEN)]
        [InlineData(TokenType.DRASAVIO_OTP_WINDOWS_GLOBAL_OFFLINE_TOKEN)]
        public void ALegacyOathTokenValidatesWithItsTotpAndStaysItsOwners(TokenType type)
        {
            string user = "lo-" + NewId();
            byte[] publicId = RandomBytes(16), secret = RandomBytes(20);
            Func<string, DrasaVioProvisionStatus> provision = username => Provision(new DrasaVioProvisionRequest
            {
                TokenType = type, PublicId = publicId, OathSecret = secret, OathDrift = 0, OathInterval = 30, Username = username, Domain = Domain, BootstrapOperation = NoBootstrap,
            }).Status;

            Assert.Equal(DrasaVioProvisionStatus.SUCCESS, provision(user));
            // An OATH OTP is sent as the username, a hyphen and the current code, restricted to
            // the token type under test.
            Assert.Equal(DrasaVioValidationStatus.Success, Validate(user + "-" + Totp(secret, false), null, type).Status);
            // Provisioning the same public id for another user is refused, so the token stays with
            // its first owner.
            Assert.Equal(DrasaVioProvisionStatus.LOGIN_FAILED, provision(user + "b"));
        }

        [Theory]
        [InlineData(TokenType.TOTP, false)]
        [InlineData(TokenType.TOTP_OANDA, false)]
        [InlineData(TokenType.TOTP_RECOVERY, false)]
        [InlineData(TokenType.TOTP_GLOBAL, true)]
        public void AnOathTokenIsProvisionedOnceAndOnlyAGlobalOneMovesToAnotherUser(TokenType type, bool moves)
        {
            string user = "ot-" + NewId();
            // A 32-byte secret with the SHA-256 algorithm, validated with the SHA-256 variant of
            // the Totp helper.
            byte[] publicId = RandomBytes(16), secret = RandomBytes(32);
            Func<string, DrasaVioProvisionStatus> provision = username => ProvisionToken(new DrasaVioProvisionTokenRequest
            {
                TokenType = type, PublicId = publicId, OathSecret = secret, OathDrift = 0, OathInterval = 30,
                TokenAlgorithm = DrasaVioKey.TokenAlgorithmType.OATHSHA256, Username = username, Domain = Domain,
            });

            Assert.Equal(DrasaVioProvisionStatus.Ok, provision(user));
            Assert.Equal(DrasaVioValidationStatus.Success, Validate(user + "-" + Totp(secret, true), null, type).Status);
            // Only TOTP_GLOBAL accepts a second owner; for the other types the stored username
            // stays the first user.
            Assert.Equal(moves ? DrasaVioProvisionStatus.Ok : DrasaVioProvisionStatus.AlreadyAssociated, provision(user + "b"));
            Assert.Equal(moves ? user + "b" : user, store.RetrieveDrasaVioKey(CryptoUtil.GetPublicIDHash(publicId), DrasaVioKey.Fields.Username).Username);
        }

        [Fact]
        public void ANewRecoveryTokenRemovesTheUsersStaleOneOfTheSameDescription()
        {
            string user = "rc-" + NewId();
            // Each call provisions a recovery token with a new public id for the same user and
            // returns the hash under which it is stored.
            Func<string, string> recovery = description =>
            {
                byte[] publicId = RandomBytes(16);
                Assert.Equal(DrasaVioProvisionStatus.Ok, ProvisionToken(new DrasaVioProvisionTokenRequest
                {
                    TokenType = TokenType.TOTP_RECOVERY, PublicId = publicId, OathSecret = RandomBytes(20), DescriptiveID = description, Username = user, Domain = Domain,
                }));
                return CryptoUtil.GetPublicIDHash(publicId);
            };

            // The third call reuses the first description, so the first token is removed while the
            // token with a different description stays.
            string stale = recovery("pc1"), other = recovery("pc2"), fresh = recovery("pc1");
            Assert.Null(store.RetrieveDrasaVioKey(stale, DrasaVioKey.Fields.Username));
            Assert.NotNull(store.RetrieveDrasaVioKey(other, DrasaVioKey.Fields.Username));
            Assert.NotNull(store.RetrieveDrasaVioKey(fresh, DrasaVioKey.Fields.Username));
        }
    }

    /// <summary>
    /// Bootstrap answers need the directory store: the registry store cannot add to the group.
    /// </summary>
    public class ProvisioningOnDirectoryTests : IClassFixture<SlapdFixture>
    {
        const string PolicyPath = @"Software\Policies\Melvator Software\DrasaVio";
        readonly SlapdFixture directory;

        public ProvisioningOnDirectoryTests(SlapdFixture directory)
        {
            this.directory = directory;
        }

        [Fact]
        public void TheLegacyRequestAddsTheOwnerToBootstrapByDefaultAndTheNewOneOnRequest()
        {
            // Both owners must exist as users in the directory before provisioning can add them to
            // a group.
            foreach (string user in new[] { "bea", "cleo" })
                directory.Ldap("ldapadd", "", string.Format("dn: CN={0},CN=Users,DC=example,DC=com\nobjectClass: user\ncn: {0}\nsAMAccountName: {0}\n", user));
            // The service core reads its data store and domain controller settings from this
            // policy key, so the key is written before the core starts and deleted in finally.
            using (RegistryKey policy = Registry.LocalMachine.CreateSubKey(PolicyPath))
            {
                policy.SetValue("DataStore", typeof(ActiveDirectoryDataStore).AssemblyQualifiedName);
                policy.SetValue("DomainControllerName", "127.0.0.1:" + directory.Port);
                policy.SetValue("DomainControllerUsername", SlapdFixture.Admin);
                policy.SetValue("DomainControllerPassword", "secret");
                policy.SetValue("DomainControllerPartition", SlapdFixture.Partition);
                policy.SetValue("DomainControllerSealing", "false");
            }
            // A separate core is started rather than the shared fixture, because this one must use
            // the directory store.
            var core = new LanriTraCore();
            core.StartService();
            try
            {
                Func<string, DrasaVioBootstrapOperation, DrasaVioProvisionStatus> provision = (user, bootstrap) => SendOnSocket(new DrasaVioMessage
                {
                    ProvisionTokenRequestMessage = new DrasaVioProvisionTokenRequest
                    {
                        TokenType = TokenType.TOTP, PublicId = RandomBytes(16), OathSecret = RandomBytes(20), BootstrapOperation = bootstrap, Username = user, Domain = "CORP",
                    }
                }).ProvisionTokenResponseMessage.Status;
                // With Add, the directory user is added to the group. A user missing from the
                // directory gives BootstrapMultiple, while Unspecified provisions that same user
                // without error.
                Assert.Equal(DrasaVioProvisionStatus.Ok, provision("bea", DrasaVioBootstrapOperation.Add));
                Assert.Equal(DrasaVioProvisionStatus.BootstrapMultiple, provision("nobody", DrasaVioBootstrapOperation.Add));
                Assert.Equal(DrasaVioProvisionStatus.Ok, provision("nobody", DrasaVioBootstrapOperation.Unspecified));
                // The legacy request sends no bootstrap operation and still adds its owner to the
                // group.
                Assert.Equal(DrasaVioProvisionStatus.SUCCESS, SendOnSocket(new DrasaVioMessage
                {
                    ProvisionRequestMessage = new DrasaVioProvisionRequest { PublicId = RandomBytes(16), AesKey = RandomBytes(16), Username = "cleo", Domain = "CORP" }
                }).ProvisionResponseMessage.Status);
            }
            finally
            {
                // Teardown stops the core, then removes the policy key, the cached data store
                // settings and the logging configuration the core set up, so later tests start
                // from the defaults.
                core.StopService();
                Registry.LocalMachine.DeleteSubKeyTree(PolicyPath, false);
                RegistryUtilities.ClearSubKey(RegistryUtilities.SETTINGS_PATH, DataStoreCachingSettings.CACHE_SUBKEY);
                LogManager.GetRepository().ResetConfiguration();
            }
            // Group membership is read straight from the directory after the core has stopped; the
            // expected members are the Add user and the legacy owner, matched by the start of each
            // member line.
            string members = directory.Ldap("ldapsearch", "-LLL -b CN=Users,DC=example,DC=com (objectClass=group) member");
            Assert.Contains("member: cn=bea,", members);
            Assert.Contains("member: cn=cleo,", members);
        }
    }
}
