/*
 * Runs the OktaApi client against a local OktaStandIn server that reads its API key, users and
 * factors from a temporary data file. Each test instance writes that file, starts the server on a
 * free port and tears both down in Dispose, so tests share no server state. Expected TOTP codes
 * come from the server's own Totp routine over the same secret, so the client and the server agree
 * on the current code.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Melvator.DrasaVio.OktaApi;
using OktaServer;
using Xunit;

namespace Security.Tests.Okta
{
    public class OktaApiTests : IDisposable
    {
        /// <summary>
        /// Hex form of the TOTP secret; it is written into the data file and parsed back to bytes
        /// by CurrentCode, so both sides derive their codes from the same key.
        /// </summary>
        const string Secret = "3132333435363738393031323334353637383930";
        readonly string dataFile = Path.GetTempFileName();
        readonly int port = TestEnvironment.FreePort();
        readonly OktaStandIn server;

        public OktaApiTests()
        {
            // The file must exist before the server is constructed, since the server is given only
            // its path.
            File.WriteAllLines(dataFile, new[]
            {
                "apikey key123",
                "user alice@example.com 00u1",
                "factor 00u1 uft1 token:software:totp ACTIVE " + Secret,
                "factor 00u1 sms1 sms ACTIVE 00",
            });
            server = new OktaStandIn(dataFile, port);
        }

        public void Dispose()
        {
            // The server is disposed before its data file is deleted.
            server.Dispose();
            File.Delete(dataFile);
        }

        OktaApi Api(string key = "key123")
        {
            return new OktaApi(string.Format("http://127.0.0.1:{0}/", port), key, 10);
        }

        static string CurrentCode()
        {
            // Every two hex characters become one byte, so the 40-character secret yields 20
            // bytes.
            var secret = Enumerable.Range(0, Secret.Length / 2).Select(i => Convert.ToByte(Secret.Substring(i * 2, 2), 16)).ToArray();
            return OktaStandIn.Totp(secret, OktaStandIn.CurrentStep());
        }

        [Fact]
        public void UserFactorsAndAGoodCodeVerify()
        {
            var api = Api();
            var user = api.GetUser("alice@example.com");
            Assert.Equal("00u1", user.id);
            Assert.Equal(HttpStatusCode.OK, user.statusCode);

            var factors = api.ListFactors(user.id);
            Assert.Equal(new[] { "uft1", "sms1" }, factors.Select(f => f.id));
            Assert.Equal("token:software:totp", factors[0].factorType);
            Assert.Equal("ACTIVE", factors[0].status);

            var result = api.VerifyTotpFactor(user.id, "uft1", CurrentCode());
            Assert.Equal("SUCCESS", result.factorResult);
            Assert.Null(result.errorCode);
        }

        [Fact]
        public void WrongReusedAndUnknownAreRefusedWithOktaErrorCodes()
        {
            var api = Api();
            var code = CurrentCode();
            // The wrong code is picked to differ from the current one, so the first call cannot be
            // accepted by chance.
            var wrong = code == "000000" ? "111111" : "000000";
            Assert.Equal("E0000068", api.VerifyTotpFactor("00u1", "uft1", wrong).errorCode);
            Assert.Equal("SUCCESS", api.VerifyTotpFactor("00u1", "uft1", code).factorResult);

            // Resending a code that has just succeeded is refused as a replay and carries no
            // factorResult.
            var replay = api.VerifyTotpFactor("00u1", "uft1", code);
            Assert.Equal("E0000082", replay.errorCode);
            Assert.Null(replay.factorResult);

            var nobody = api.GetUser("nobody@example.com");
            Assert.Equal("E0000007", nobody.errorCode);
            Assert.Equal(HttpStatusCode.NotFound, nobody.statusCode);
            Assert.Equal("E0000007", api.VerifyTotpFactor("00u1", "nofactor", code).errorCode);

            Assert.Equal("E0000011", Api("wrong").GetUser("alice@example.com").errorCode);
        }

        [Fact]
        public void RefusedConnectionGivesTheClientsApplicationException()
        {
            // Nothing is started on this port, so the connection is refused; the client surfaces
            // that as an ApplicationException wrapping the underlying error.
            var api = new OktaApi(string.Format("http://127.0.0.1:{0}/", TestEnvironment.FreePort()), "key123", 5);
            var e = Assert.Throws<ApplicationException>(() => api.GetUser("alice@example.com"));
            Assert.NotNull(e.InnerException);
        }
    }
}
