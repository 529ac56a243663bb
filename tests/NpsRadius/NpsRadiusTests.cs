/*
 * Sends NPS RADIUS Access-Requests through the shared service fixture. Each Send registers a
 * freshly configured handler factory, so a single test can pick a different PAP mode for every
 * request. Every test instance seeds its own user and YubiKey, and NextOtp advances a per-instance
 * session counter so each OTP it returns is new. Request and SeedYubiKey are internal static so
 * the PIN tests can reuse them. One test starts a second service process from a copied registry
 * tree and talks to it over TCP. The last two tests call the parsing helpers directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Melvator.Configuration;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.WindowsRegistry;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service.MessageHandlers.NpsRadius;
using Melvator.Security;
using Melvator.Util;
using Melvator.YubiAuth;
using Xunit;
using static Security.Tests.Handlers.HandlerTestKit;
using static Security.Tests.Validation.ValidationTests;

namespace Security.Tests.NpsRadius
{
    /// <summary>
    /// RADIUS Access-Requests as the NPS extension forwards them, through the service's dispatch,
    /// in each PAP mode, with YubiKey OTPs of keys seeded in the service's store.
    /// </summary>
    [Collection("Service")]
    public class NpsRadiusTests
    {
        static readonly string Domain = DomainConfigUtil.GetDomainInfo().DomainNameFlat;
        readonly ServiceFixture service;
        readonly RegistryDataStore store;
        /// <summary>
        /// The user name is unique per test instance, so keys seeded by different tests in the
        /// shared store never collide.
        /// </summary>
        readonly string user = "nps-" + NewId();
        readonly byte[] aesKey = RandomBytes(16);
        readonly byte[] publicId;
        /// <summary>
        /// The counter starts at 0. NextOtp pre-increments it, so the first OTP uses 1. Tests that
        /// build their own OTP must bump it too, to stay in step.
        /// </summary>
        int session;

        public NpsRadiusTests(ServiceFixture service)
        {
            this.service = service;
            store = service.Store;
            // The key is seeded in the constructor, so every test starts with a key whose
            // OtpCounter is 0.
            publicId = SeedYubiKey(store, user, aesKey);
        }

        /// <summary>A new YubiKey of the user in this machine's domain; returns its public ID.</summary>
        internal static byte[] SeedYubiKey(IDataStore store, string user, byte[] aesKey)
        {
            byte[] publicId = RandomBytes(16);
            // The record is stored under the hash of the public ID. Its AES key is kept wrapped
            // with an AesKey built from the public ID, hex-encoded, and DrasaVioKey.Fields.All
            // writes every field.
            store.CreateDrasaVioKey(CryptoUtil.GetPublicIDHash(publicId), new DrasaVioKey
            {
                Username = user, Domain = Domain, OtpCounter = 0,
                AesKey = Hex.Encode(CryptoUtil.WrapAes128KeyWithAes128(aesKey, new AesKey(publicId))),
            }, DrasaVioKey.Fields.All);
            return publicId;
        }

        string NextOtp()
        {
            // Passing the pre-incremented session gives a new OTP from the seeded key on every
            // call.
            return YubiOtp(publicId, aesKey, ++session, 0);
        }

        /// <summary>
        /// An Access-Request with User-Name, the PAP User-Password (NUL-padded as RADIUS pads it),
        /// the client's address and, when given, State.
        /// </summary>
        internal static DrasaVioNpsRadiusMessage Request(string userName, string password, byte[] state = null,
            NpsRadiusExtensionPoint point = NpsRadiusExtensionPoint.Request)
        {
            var request = new DrasaVioNpsRadiusMessage { ExtensionPoint = point, MessageType = NpsRadiusCode.AccessRequest };
            request.RequestRadiusAttributes.Add(new NpsRadiusAttribute { AttributeType = NpsRadiusAttributeType.UserName, ByteValue = Encoding.UTF8.GetBytes(userName) });
            // Three NULs are appended the way RADIUS pads User-Password, so the handler has to
            // cope with trailing padding.
            request.RequestRadiusAttributes.Add(new NpsRadiusAttribute { AttributeType = NpsRadiusAttributeType.UserPassword, ByteValue = Encoding.UTF8.GetBytes(password + "\0\0\0") });
            request.RequestRadiusAttributes.Add(new NpsRadiusAttribute { AttributeType = NpsRadiusAttributeType.ClientIPAddress, ByteValue = new byte[] { 127, 0, 0, 1 } });
            // With no state, the State attribute is left out entirely rather than sent empty.
            if (state != null)
                request.RequestRadiusAttributes.Add(new NpsRadiusAttribute { AttributeType = NpsRadiusAttributeType.State, ByteValue = state });
            return request;
        }

        DrasaVioNpsRadiusMessage Send(PapMode mode, DrasaVioNpsRadiusMessage request)
        {
            // A new factory is configured and registered on every call, so the mode passed in
            // applies to this request.
            var factory = new NpsRadiusMessageHandlerFactory();
            var config = new DictionaryConfiguration();
            config["PapMode"] = mode.ToString();
            factory.Configure(config);
            service.Core.AddHandlerFactory(typeof(DrasaVioNpsRadiusMessage), factory);
            return service.Send(new DrasaVioMessage { NpsRadiusMessage = request }).NpsRadiusMessage;
        }

        /// <summary>
        /// A reject carries the reason code alone: not the User-Name of the OTP's owner.
        /// </summary>
        static void AssertRejected(DrasaVioNpsRadiusMessage response)
        {
            Assert.Equal(NpsRadiusCode.AccessReject, response.MessageType);
            // Assert.Single also fails if the reject carries any attribute besides the reason
            // code.
            Assert.Equal(NpsRadiusAttributeType.RejectReasonCode, Assert.Single(response.Response.Attributes).AttributeType);
        }

        [Fact]
        public void OneFactorAcceptsTheOwnersOtpOnceAndRejectsAReplayOrAnotherUser()
        {
            // This one OTP is kept so it can be replayed below.
            string otp = NextOtp();
            var accepted = Send(PapMode.OneFactor, Request(Domain + "\\" + user, otp));
            Assert.Equal(NpsRadiusCode.AccessAccept, accepted.MessageType);
            Assert.Equal(Domain + "\\" + user, RadiusUtil.GetTextAttribute(accepted.Response.Attributes, NpsRadiusAttributeType.UserName));

            AssertRejected(Send(PapMode.OneFactor, Request(Domain + "\\" + user, otp)));
            // A fresh, valid OTP under another user name is rejected, because the key belongs to
            // the seeded user.
            AssertRejected(Send(PapMode.OneFactor, Request(Domain + "\\other", NextOtp())));
        }

        [Fact]
        public void TwoFactorLeavesThePasswordToNpsOnlyWithTheOwnersOtp()
        {
            // The password is "Secret!-" followed by the OTP, sent with State {1}. Unknown means
            // the handler makes no decision and leaves the password to NPS.
            var passed = Send(PapMode.TwoFactor, Request(Domain + "\\" + user, "Secret!-" + NextOtp(), new byte[] { 1 }));
            Assert.Equal(NpsRadiusCode.Unknown, passed.MessageType);
            // Single also fails if State is missing or appears twice; the handler must have
            // cleared its value.
            Assert.Null(passed.Request.Attributes.Single(a => a.AttributeType == NpsRadiusAttributeType.State).ByteValue);

            AssertRejected(Send(PapMode.TwoFactor, Request(Domain + "\\other", "Secret!-" + NextOtp())));
        }

        /// <summary>
        /// Only users the access check grants get the challenge, and Mono resolves no accounts, so
        /// here the first pass stays neutral; the State it would carry is made as the handler makes it.
        /// </summary>
        [Fact]
        public void TwoFactorChallengeAcceptsTheOtpOnlyWithAFreshUntouchedState()
        {
            string name = Domain + "\\" + user;
            // The AuthRequest extension point uses the default of null for state.
            Assert.Equal(NpsRadiusCode.Unknown, Send(PapMode.TwoFactorChallenge, Request(name, "Secret!", null, NpsRadiusExtensionPoint.AuthRequest)).MessageType);
            Assert.Equal(NpsRadiusCode.Unknown, Send(PapMode.TwoFactorChallenge, Request(name, "Secret!")).MessageType);

            // Get serializes a new State, taking the place of the challenge the handler would have
            // sent.
            byte[] state = new NpsRadiusMessageHandler.State().Get();
            Assert.Equal(NpsRadiusCode.AccessAccept, Send(PapMode.TwoFactorChallenge, Request(name, NextOtp(), state)).MessageType);
            // The counter is bumped by hand so the later NextOtp calls stay ahead of this OTP,
            // which is made under another key.
            AssertRejected(Send(PapMode.TwoFactorChallenge, Request(name, YubiOtp(publicId, RandomBytes(16), ++session, 0), state)));
            // A State stamped 61 seconds in the past is rejected even with a valid OTP.
            byte[] expired = new NpsRadiusMessageHandler.State { Ticks = DateTime.Now.AddSeconds(-61).Ticks }.Get();
            AssertRejected(Send(PapMode.TwoFactorChallenge, Request(name, NextOtp(), expired)));
            // Flipping one bit of byte 30 tampers with the State; that yields DiscardPacket rather
            // than a reject, and the State must be at least 31 bytes long.
            state[30] ^= 1;
            Assert.Equal(NpsRadiusCode.DiscardPacket, Send(PapMode.TwoFactorChallenge, Request(name, NextOtp(), state)).MessageType);
        }

        /// <summary>
        /// A member server (role and domain from the netapi32 stand-in) runs as a second service
        /// on its own port and reaches this one, the domain controller, through the client.
        /// </summary>
        [Fact]
        public void AMemberServerGetsTheDecisionsThroughTheClient()
        {
            string folder = Path.Combine(TestEnvironment.Root, "member-" + NewId()), bin = Path.GetDirectoryName(typeof(NpsRadiusTests).Assembly.Location);
            // This mirrors the registry folder layout of the copied tree, which MONO_REGISTRY_PATH
            // points the member process at.
            string settings = Path.Combine(folder, "registry", "LocalMachine", "software", "melvator software", "drasavio", "settings");
            int port = TestEnvironment.FreePort();
            TestEnvironment.CopyTree(Path.Combine(bin, "registry"), Path.Combine(folder, "registry"));
            Directory.Delete(Path.Combine(settings, "connectors", "log"), true);
            // A free port stops the member's socket from clashing with this service.
            AddValue(Path.Combine(settings, "connectors", "socket", "values.xml"), "Port", port.ToString());
            AddValue(Path.Combine(settings, "messagehandlers", "npsradius", "values.xml"), "PapMode", "OneFactor");
            // --no-daemon keeps mono-service in the foreground, so Kill can reach it. The lock
            // file sits in the test's own folder.
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(folder, "lock") + " Melvator.DrasaVio.Service.exe") { WorkingDirectory = bin, UseShellExecute = false };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(folder, "eventlog");
            // The role is passed as the integer value of DsRole_RoleMemberServer.
            start.EnvironmentVariables["DRASAVIO_MACHINE_ROLE"] = ((int)DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleMemberServer).ToString();
            start.EnvironmentVariables["DRASAVIO_DOMAIN"] = Domain;
            using (Process member = Process.Start(start))
            {
                try
                {
                    Func<string, DrasaVioNpsRadiusMessage> send = otp => SendTo(port, Request(Domain + "\\" + user, otp));
                    string otp1 = NextOtp();
                    // The first send of the OTP is accepted, and the same OTP sent again must be
                    // rejected as a replay.
                    Assert.Equal(NpsRadiusCode.AccessAccept, send(otp1).MessageType);
                    AssertRejected(send(otp1));
                }
                finally
                {
                    // Kill runs in finally, so the member process never outlives a failed
                    // assertion.
                    member.Kill();
                }
            }
        }

        static void AddValue(string file, string name, string value)
        {
            // The value is appended as a string-typed value element; the file must already exist
            // with a root element.
            var values = XDocument.Load(file);
            values.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
            values.Save(file);
        }

        /// <summary>Sends the request on the port once the service there listens (within 20 s).</summary>
        static DrasaVioNpsRadiusMessage SendTo(int port, DrasaVioNpsRadiusMessage request)
        {
            // This retries every 200 ms. When i reaches 100 the filter no longer matches, so the
            // 101st SocketException escapes, which is about 20 s in all.
            for (int i = 0; ; i++)
            {
                try
                {
                    // Each request opens its own connection and closes it after the single framed
                    // reply.
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        var stream = client.GetStream();
                        return ServiceFixture.SendFramed(new BinaryWriter(stream), new BinaryReader(stream),
                            ServiceFixture.Serialize(new DrasaVioMessage { NpsRadiusMessage = request })).NpsRadiusMessage;
                    }
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        [Theory]
        [InlineData("CORP\\jo", "CORP", "jo")]
        [InlineData("jo", null, "jo")]
        public void AUserNameSplitsIntoDomainAndUser(string name, string domain, string username)
        {
            // "CORP\jo" splits into CORP and jo; a name without a backslash gives a null domain.
            AuthUtil.ParseUsername(name, out string parsedDomain, out string parsedUser);
            Assert.Equal(new[] { domain, username }, new[] { parsedDomain, parsedUser });
        }

        [Fact]
        public void AttributeLookupsTakeTheFirstMatchAndTheDefaultOnlyWhenAbsent()
        {
            var attributes = new List<NpsRadiusAttribute>
            {
                new NpsRadiusAttribute { AttributeType = NpsRadiusAttributeType.UserName, ByteValue = new byte[0] },
                new NpsRadiusAttribute { AttributeType = NpsRadiusAttributeType.UserName, ByteValue = Encoding.UTF8.GetBytes("second") },
            };
            // The first UserName is empty, yet it still wins: the result is "", not "second" and
            // not the default.
            Assert.Equal("", RadiusUtil.GetTextAttribute(attributes, NpsRadiusAttributeType.UserName, "default"));
            // The default is used only because no ReplyMessage is present.
            Assert.Equal("default", RadiusUtil.GetTextAttribute(attributes, NpsRadiusAttributeType.ReplyMessage, "default"));
        }
    }
}
