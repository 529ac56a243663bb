/*
 * Checks the validation primitives in isolation, each against fixed expected values or by a round
 * trip: ModHex.Classify, YubiTokenDecoder fed by ValidationTests.YubiOtp, the CryptoUtil AES key
 * wrap, and TOTP and TOTPSHA256 generation and drift-window validation. Nothing here touches the
 * service or the store.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Melvator.Oath;
using Melvator.Security;
using Melvator.YubiAuth;
using Xunit;

namespace Security.Tests.Validation
{
    /// <summary>
    /// The rules the validation rests on: modhex classes, the token's CRC, key wrapping, the
    /// OATH codes and their drift window.
    /// </summary>
    public class OtpRulesTests
    {
        /// <summary>
        /// classes is the flag set of every alphabet the whole text fits; uppercase CBDEF fits all
        /// three, so case is ignored, and a single x in cbdex leaves None.
        /// </summary>
        [Theory]
        [InlineData("cbdefghijklnrtuv", ModHexClass.ModHex)]
        [InlineData("0123456789abcdef", ModHexClass.Welcome | ModHexClass.HotpFiveBytePublic)]
        [InlineData("CBDEF", ModHexClass.ModHex | ModHexClass.Welcome | ModHexClass.HotpFiveBytePublic)]
        [InlineData("cbdex", ModHexClass.None)]
        public void TextIsClassifiedByTheAlphabetsItFits(string text, ModHexClass classes)
        {
            Assert.Equal(classes, ModHex.Classify(text));
        }

        [Fact]
        public void ATokenDecryptedWithAnotherKeyFailsItsCrc()
        {
            byte[] key = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            // Session 1, use 0; Substring(32) skips the 32 modhex characters of the 16-byte public
            // ID and leaves the encrypted token.
            string otp = ValidationTests.YubiOtp(new byte[16], key, 1, 0);
            byte[] token = ModHex.Decode(otp.Substring(32), ModHexClass.ModHex);
            using (var decoded = new YubiTokenDecoder(new AesKey(key)).Decode("id", ModHexClass.ModHex, token))
            {
                decoded.OtpData.GetWorkingData(out var data);
                // YubiOtp writes session 1 as the bytes 01 00, and the decoder returns it as 1 <<
                // 8 = 256.
                Assert.Equal((1 << 8, 0), (data.sessionCounter, data.useCounter));
            }
            // One flipped key bit decrypts the same block into other bytes whose CRC no longer
            // matches, so Decode throws.
            key[0] ^= 1;
            Assert.Throws<YubiDecodeException>(() => new YubiTokenDecoder(new AesKey(key)).Decode("id", ModHexClass.ModHex, token));
        }

        [Fact]
        public void KeysAreWrappedAsRfc3394SaysAndUnwrappedOnlyWithTheirKey()
        {
            // RFC 3394 section 4.1.
            var kek = new AesKey(Hex.Decode("009e604a6e419cd6a010ed980eea3d8a"));
            byte[] wrapped = CryptoUtil.WrapAes128KeyWithAes128(Hex.Decode("00112233445566778899aabbccddeeff"), kek);
            Assert.Equal("1fa68b0a8112b447aef34bd8fb5a7b829d3e862371d2cfe5", Hex.Encode(wrapped));
            var key = CryptoUtil.UnwrapAes128KeyWithAes128(wrapped, 16, kek);
            key.Unprotect();
            Assert.Equal("00112233445566778899aabbccddeeff", Hex.Encode(key.KeyBytes));
            // A different key-encryption key fails the unwrap's integrity check and throws
            // CryptographicException.
            Assert.Throws<CryptographicException>(() => CryptoUtil.UnwrapAes128KeyWithAes128(wrapped, 16, new AesKey(new byte[16])));
        }

        [Theory]
        // RFC 6238 appendix B.
        [InlineData(false, 59, "94287082")]
        [InlineData(false, 1111111109, "07081804")]
        [InlineData(true, 59, "46119246")]
        [InlineData(true, 2000000000, "90698825")]
        public void TotpCodesAreThoseOfRfc6238(bool sha256, long time, string code)
        {
            byte[] secret = System.Text.Encoding.ASCII.GetBytes(sha256 ? "12345678901234567890123456789012" : "12345678901234567890");
            // Start time 0 and a 30-second step: time 59 falls in step 1, and time 1111111109
            // falls in step 37037036.
            ITOTP totp = sha256 ? (ITOTP)new TOTPSHA256(0, 30) : new TOTP(0, 30);
            Assert.Equal(code, totp.GenerateTOTP(secret, DateTimeOffset.FromUnixTimeSeconds(time).UtcDateTime, out long step, 8));
            Assert.Equal(time / 30, step);
        }

        /// <summary>
        /// With window 4, a code matches when its step lies within 4 of the current step plus the
        /// drift: drift 0 admits -4 and 4 but not 5, and drift 3 admits 7 (4 away) but not -2 (5
        /// away).
        /// </summary>
        [Theory]
        [InlineData(0, 4, 4, true)]
        [InlineData(0, -4, 4, true)]
        [InlineData(0, 5, 4, false)]
        [InlineData(3, 7, 4, true)]
        [InlineData(3, -2, 4, false)]
        public void ACodeMatchesWithinTheWindowAroundTheDriftAndGivesItsOffset(int drift, int offset, int window, bool matches)
        {
            byte[] secret = System.Text.Encoding.ASCII.GetBytes("12345678901234567890");
            var totp = new TOTP(0, 30);
            // Generating and checking at the same instant keeps a step boundary from falling
            // between them.
            DateTime now = DateTime.UtcNow;
            string code = totp.GenerateTOTP(secret, now.AddSeconds(30 * offset), out long step, 6);
            Assert.Equal(matches, totp.ValidateTOTP(secret, now, code, window, ref drift, out long counter));
            // On a match, drift becomes the code's offset and counter becomes the step the code
            // was made for.
            if (matches)
                Assert.Equal((offset, step), (drift, counter));
        }
    }
}
