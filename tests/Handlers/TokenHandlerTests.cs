/*
 * Exercises the token handlers: caching key mappings, disabling and listing tokens, reading a
 * recovery TOTP code and unwrapping a stored AES key. Tokens are seeded straight into the
 * fixture's registry store, and results are read back from it. Most requests go through Send,
 * while the list and OTP requests go through SendOnSocket. Hotp computes codes on its own, so the
 * recovery test measures the service against a reference rather than against itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using log4net.Core;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.WindowsRegistry;
using Melvator.DrasaVio.Protocol;
using Melvator.Security;
using Melvator.YubiAuth;
using Xunit;
using static Security.Tests.Handlers.HandlerTestKit;

namespace Security.Tests.Handlers
{
    [Collection("Service")]
    public class TokenHandlerTests
    {
        readonly ServiceFixture service;
        readonly RegistryDataStore store;

        public TokenHandlerTests(ServiceFixture service)
        {
            this.service = service;
            store = service.Store;
        }

        [Fact]
        public void AKeyMappingIsCachedByHashOrByTheOtpsPublicIdAndABadOtpIsAuditedAsAFailure()
        {
            // The hash string is a fresh id used as given, and the mapping is read back under that
            // same string.
            string user = "ckm-" + NewId(), hash = NewId();
            var reply = service.Send(new DrasaVioMessage { CacheKeyMappingRequestMessage = new DrasaVioCacheKeyMappingRequest { PublicIdHashString = hash, Domain = "CORP", Username = user } });
            Assert.Null(reply.ErrorMessage);
            Assert.Equal(user, store.RetrieveCachedKeyMapping(hash).Username);

            byte[] publicId = RandomBytes(16);
            // The OTP is the ModHex of a 16-byte public ID followed by a random part; the mapping
            // lands under the hash of that public ID.
            string otp = ModHexOf(publicId) + ModHexOf(RandomBytes(16));
            service.Send(new DrasaVioMessage { CacheKeyMappingRequestMessage = new DrasaVioCacheKeyMappingRequest { OtpString = otp, Domain = "CORP", Username = user + "b" } });
            DrasaVioKey mapped = store.RetrieveCachedKeyMapping(CryptoUtil.GetPublicIDHash(publicId));
            Assert.Equal("CORP\\" + user + "b", mapped.Domain + "\\" + mapped.Username);

            // Sixty-four 'x' characters do not form a valid OTP. The reply still carries no error,
            // and the failure shows only as one Error-level event on the CacheKeyMapping audit
            // logger.
            var events = Logged(() => Assert.Null(service.Send(new DrasaVioMessage { CacheKeyMappingRequestMessage = new DrasaVioCacheKeyMappingRequest { OtpString = new string('x', 64), Domain = "CORP", Username = user } }).ErrorMessage));
            var audit = events.Single(e => e.LoggerName == "Melvator.DrasaVio.Audit.CacheKeyMapping");
            Assert.Equal(Level.Error, audit.Level);
            Assert.Equal("Invalid OTP string.", audit.RenderedMessage);
        }

        [Fact]
        public void OnlyTheOwnerDisablesATokenAndTheOwnerIsMatchedIgnoringCase()
        {
            string user = "dt-" + NewId();
            string id = store.Seed(new DrasaVioKey { Username = user, Domain = "CORP", TokenType = DrasaVioKey.TokenTypes.Oath });
            Func<string, string, string, DrasaVioDisableTokenStatus> disable = (tokenId, domain, username) => service.Send(new DrasaVioMessage
            {
                DisableTokenRequestMessage = new DrasaVioDisableTokenRequest { ID = tokenId, Domain = domain, Username = username }
            }).DisableTokenResponseMessage.Status;

            // A token owned by someone else is reported exactly like an id that does not exist.
            Assert.Equal(DrasaVioDisableTokenStatus.TOKEN_NOT_FOUND, disable(id, "CORP", user + "x"));
            Assert.Equal(DrasaVioDisableTokenStatus.TOKEN_NOT_FOUND, disable(NewId(), "CORP", user));
            Assert.Equal("CORP", store.RetrieveDrasaVioKey(id, DrasaVioKey.Fields.Domain).Domain);

            // The owner is matched ignoring case in both domain and user name, and disabling
            // rewrites the domain as "CORP-Disabled".
            Assert.Equal(DrasaVioDisableTokenStatus.TOKEN_DISABLED, disable(id, "corp", user.ToUpperInvariant()));
            Assert.Equal("CORP-Disabled", store.RetrieveDrasaVioKey(id, DrasaVioKey.Fields.Domain).Domain);
        }

        [Fact]
        public void AUsersEnabledAndDisabledTokensAreListedWithTheirIdsAndRestrictedToTypes()
        {
            string user = "lt-" + NewId();
            // Seeded with a serial and no token type, this key is listed as YubiOTP.
            string yubi = store.Seed(new DrasaVioKey { Username = user, Domain = "CORP", SerialNumber = 4242 });
            string oath = store.Seed(new DrasaVioKey { Username = user, Domain = "CORP", TokenType = DrasaVioKey.TokenTypes.Oath, DescriptiveID = "phone" });
            // A key whose domain carries the -Disabled suffix is still listed for CORP, with
            // Enabled false and its DescriptiveID as its description.
            string old = store.Seed(new DrasaVioKey { Username = user, Domain = "CORP-Disabled", OathSecret = new string('a', 40), DescriptiveID = "old" });
            // A RecoveryOath token of the same user, which the unrestricted listing below leaves
            // out.
            store.Seed(new DrasaVioKey { Username = user, Domain = "CORP", TokenType = DrasaVioKey.TokenTypes.RecoveryOath });
            Func<string, DrasaVioKey.TokenTypes[], DrasaVioListTokensResponse> list = (username, types) => SendOnSocket(new DrasaVioMessage
            {
                ListTokensRequestMessage = new DrasaVioListTokensRequest { Username = username, Domain = "CORP", RestrictToTokenTypes = types.ToList() }
            }).ListTokensResponseMessage;

            var all = list(user, new DrasaVioKey.TokenTypes[0]);
            Assert.Equal(DrasaVioListTokensStatus.SUCCESS, all.Status);
            // Both sides are sorted, since the order of the listed tokens is not what is being
            // checked.
            Assert.Equal(new[] { yubi + " YubiOTP 4242 True", oath + " Oath phone True", old + " Oath old False" }.OrderBy(s => s),
                all.Tokens.Select(t => string.Join(" ", t.ID, t.TokenType == DrasaVioKey.TokenTypes.YubiOTP ? "YubiOTP" : "Oath", t.Description, t.Enabled)).OrderBy(s => s));

            Assert.Equal(new[] { yubi }, list(user, new[] { DrasaVioKey.TokenTypes.YubiOTP }).Tokens.Select(t => t.ID));
            // A type the user has none of, and an unknown user, both give NO_SUCH_TOKENS rather
            // than an empty success.
            Assert.Equal(DrasaVioListTokensStatus.NO_SUCH_TOKENS, list(user, new[] { DrasaVioKey.TokenTypes.U2F }).Status);
            Assert.Equal(DrasaVioListTokensStatus.NO_SUCH_TOKENS, list(user + "x", new DrasaVioKey.TokenTypes[0]).Status);
        }

        /// <summary>RFC 4226 HOTP, 6 digits, as the reference for the service's TOTP.</summary>
        static string Hotp(byte[] secret, long counter)
        {
            // BitConverter uses the machine's byte order; reversing gives the big-endian 8-byte
            // counter on a little-endian machine.
            byte[] message = BitConverter.GetBytes(counter);
            Array.Reverse(message);
            byte[] h = new HMACSHA1(secret).ComputeHash(message);
            // Dynamic truncation: the low 4 bits of the last of the 20 SHA-1 bytes pick an offset
            // from 0 to 15.
            int o = h[19] & 15;
            // The four bytes from that offset, with the top bit cleared, are taken mod 1,000,000
            // and zero-padded to six digits.
            return ((((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3]) % 1000000).ToString("D6");
        }

        [Fact]
        public void TheCurrentCodeOfARecoveryTotpTokenIsReturnedAndOtherOrDisabledTokensAreRefused()
        {
            byte[] secret = System.Text.Encoding.ASCII.GetBytes("12345678901234567890");
            Assert.Equal("287082", Hotp(secret, 1)); // RFC 4226 appendix D
            // A recovery token with a 60-second step, sharing the hex-encoded secret with the
            // plain Oath token and the disabled token below.
            string id = store.Seed(new DrasaVioKey { Username = "otp", Domain = "CORP", TokenType = DrasaVioKey.TokenTypes.RecoveryOath, OathSecret = Hex.Encode(secret), OathInterval = 60 });
            string oath = store.Seed(new DrasaVioKey { Username = "otp", Domain = "CORP", TokenType = DrasaVioKey.TokenTypes.Oath, OathSecret = Hex.Encode(secret) });
            string disabled = store.Seed(new DrasaVioKey { Username = "otp", Domain = "CORP-Disabled", TokenType = DrasaVioKey.TokenTypes.RecoveryOath, OathSecret = Hex.Encode(secret) });
            // The token id is hex-decoded and sent as the public-ID hash.
            Func<string, DrasaVioGetOtpResponse> getOtp = tokenId => SendOnSocket(new DrasaVioMessage { GetOtpRequestMessage = new DrasaVioGetOtpRequest { PublicIdHash = Hex.Decode(tokenId) } }).GetOtpResponseMessage;

            // The 60-second step number is taken before and after the call, since it can roll over
            // during it; the code must match one of the two.
            long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
            var reply = getOtp(id);
            long after = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
            Assert.Equal(DrasaVioGetOtpStatus.Success, reply.Status);
            Assert.Contains(reply.Otp, new[] { Hotp(secret, before), Hotp(secret, after) });
            // Handing out a code also stamps the token's CounterUpdateTimestamp, here within the
            // last minute.
            Assert.InRange(store.RetrieveDrasaVioKey(id, DrasaVioKey.Fields.CounterUpdateTimestamp).CounterUpdateTimestamp, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

            // A plain Oath token is refused as the wrong type. A disabled recovery token is
            // reported as unknown, the same as an id never stored.
            Assert.Equal(DrasaVioGetOtpStatus.INVALID_TOKEN_TYPE, getOtp(oath).Status);
            Assert.Equal(DrasaVioGetOtpStatus.UNKNOWN_PUBLIC_ID, getOtp(NewId()).Status);
            Assert.Equal(DrasaVioGetOtpStatus.UNKNOWN_PUBLIC_ID, getOtp(disabled).Status);
        }

        [Fact]
        public void AYubiKeysAesKeyIsUnwrappedForItsOwnerOnly()
        {
            // RFC 3394 4.1: the public ID is the key-encryption key.
            byte[] publicId = Hex.Decode("000102030405060708090a0b0c0d0e0f");
            string user = "kr-" + NewId();
            // The wrapped key is stored under the hash of the public ID, owned by a fresh user in
            // CORP.
            store.CreateDrasaVioKey(CryptoUtil.GetPublicIDHash(publicId), new DrasaVioKey
            {
                Username = user, Domain = "CORP", AesKey = "1f49430099d8e838b6cce62ddb0936cce24d29109ccd2773"
            }, DrasaVioKey.Fields.All);
            Func<byte[], string, DrasaVioKeyResponse> ask = (id, username) => service.Send(new DrasaVioMessage
            {
                KeyRequestMessage = new DrasaVioKeyRequest { PublicId = id, Username = username, Domain = "corp" }
            }).KeyResponseMessage;

            // The owner is matched despite the upper-cased user name and the lower-case domain.
            var owner = ask(publicId, user.ToUpperInvariant());
            Assert.Equal(DrasaVioKeyStatus.Ok, owner.Status);
            Assert.Equal("00112233445566778899aabbccddeeff", Hex.Encode(owner.AesKey));

            var other = ask(publicId, user + "x");
            // Another user gets BadIdentity and no key material.
            Assert.Equal(DrasaVioKeyStatus.BadIdentity, other.Status);
            Assert.Null(other.AesKey);
            // A public ID with no stored key gives BadKey.
            Assert.Equal(DrasaVioKeyStatus.BadKey, ask(RandomBytes(16), user).Status);
        }
    }
}
