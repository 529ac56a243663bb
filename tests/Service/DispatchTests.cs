/*
 * Drives the running service through ServiceFixture over its TCP endpoints. It covers framed
 * settings requests and their replies, the error reply for an unregistered request type, and
 * operation IDs that appear once the served log threshold is DEBUG. It also covers rejection of
 * bad frames, the log socket on the second loopback address, and replacing a handler factory at
 * run time. A second class checks LdapConnector user lookups against SlapdFixture, including how
 * accountExpires maps to ValidUntil. Tests that change served settings or handler factories
 * restore them in finally blocks, so later tests in the shared Service collection see the
 * defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Melvator.DrasaVio;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Settings;
using Melvator.DrasaVio.Common;
using Melvator.DrasaVio.Service;
using Melvator.DrasaVio.Service.Connectors;
using Melvator.DrasaVio.Service.MessageHandlers;
using Melvator.Util;
using Security.Tests.ActiveDirectoryStore;
using Xunit;

namespace Security.Tests.Service
{
    [Collection("Service")]
    public class DispatchTests
    {
        /// <summary>
        /// Shared service instance for the Service collection; changes made through it outlive the
        /// test unless undone.
        /// </summary>
        readonly ServiceFixture service;

        public DispatchTests(ServiceFixture service)
        {
            this.service = service;
        }

        static DrasaVioMessage SettingRequest(string name)
        {
            return new DrasaVioMessage { SettingsRequestMessage = new DrasaVioSettingsRequest { SettingName = name } };
        }

        [Fact]
        public void RequestsOnTheSocketReachTheirHandlerAndComeBackFramed()
        {
            using (var client = new TcpClient("127.0.0.1", 7455))
            {
                var stream = client.GetStream();
                var writer = new BinaryWriter(stream);
                var reader = new BinaryReader(stream);
                // Two requests on one connection check that the connection stays usable after a
                // reply.
                for (int i = 0; i < 2; i++)
                {
                    var reply = ServiceFixture.SendFramed(writer, reader, ServiceFixture.Serialize(SettingRequest("NoSuchSetting")));
                    Assert.Null(reply.ErrorMessage);
                    // At the default threshold, replies carry no OperationIds.
                    Assert.Null(reply.OperationIds);
                    Assert.Equal(DrasaVioSettingsResponseStatus.NotFound, reply.SettingsResponseMessage.Status);
                }

                // A request type that no factory is registered for.
                var unknown = new DrasaVioMessage { NLCacheLookupRequest = new DrasaVioNLCacheLookupRequest { UsernameOrUPN = "bob" } };
                var error = ServiceFixture.SendFramed(writer, reader, ServiceFixture.Serialize(unknown)).ErrorMessage;
                // An unhandled request type yields error code 1, with a GUID-format error instance
                // ID appended to the message.
                Assert.Equal(1L, error.Code);
                Assert.Matches(@"\(Error instance ID: [0-9a-f-]{36}\)$", error.Message);
            }
        }

        [Fact]
        public void RepliesCarryOperationIdsOnceTheServedLogThresholdIsDebug()
        {
            // The member-server settings cache reloads what this same service serves.
            service.Serve("LogThreshold", "DEBUG");
            try
            {
                DrasaVioMessage first = null, second = null;
                using (var client = new TcpClient("127.0.0.1", 7455))
                {
                    var stream = client.GetStream();
                    var writer = new BinaryWriter(stream);
                    var reader = new BinaryReader(stream);
                    // SignalReload makes the settings cache reload. The loop then polls up to 100
                    // times at 100 ms until a reply carries OperationIds, which shows DEBUG is in
                    // force.
                    GlobalSettings.SignalReload();
                    for (int i = 0; i < 100 && (first == null || first.OperationIds == null); i++)
                    {
                        Thread.Sleep(100);
                        first = ServiceFixture.SendFramed(writer, reader, ServiceFixture.Serialize(SettingRequest("LogThreshold")));
                    }
                    second = ServiceFixture.SendFramed(writer, reader, ServiceFixture.Serialize(SettingRequest("LogThreshold")));
                }
                Assert.Equal("DEBUG", second.SettingsResponseMessage.SettingValue);
                // The connection ID is a GUID kept for the whole connection, and each request on
                // it takes the next operation number, for example 5 then 6.
                Assert.Matches("^[0-9a-f-]{36}$", first.OperationIds.ConnectionId);
                Assert.Equal(first.OperationIds.ConnectionId, second.OperationIds.ConnectionId);
                Assert.Equal(first.OperationIds.OperationId + 1, second.OperationIds.OperationId);
            }
            finally
            {
                service.Serve("LogThreshold", "INFO");
                GlobalSettings.SignalReload();
                // The reload is awaited, so the next test does not see this one's threshold.
                for (int i = 0; i < 100 && service.Send(SettingRequest("LogThreshold")).OperationIds != null; i++)
                    Thread.Sleep(100);
            }
        }

        [Theory]
        [InlineData(0, "Received message size that was not sane: 0")]
        [InlineData(32769, "Received message size that was not sane: 32769")]
        [InlineData(4, "Could not parse message.")]
        public void BadFramesGetAnErrorReplyAndTheConnectionEnds(int size, string message)
        {
            using (var client = new TcpClient("127.0.0.1", 7455))
            {
                var stream = client.GetStream();
                var writer = new BinaryWriter(stream);
                var reader = new BinaryReader(stream);
                // BinaryWriter writes the size prefix as a little-endian uint; only the size-4
                // case sends a body.
                writer.Write((uint)size);
                if (size == 4) writer.Write(new byte[] { 0xff, 0xff, 0xff, 0xff });
                writer.Flush();
                // The reply is itself framed: a uint byte count, then that many bytes, which are
                // parsed as a DrasaVioMessage.
                var reply = new DrasaVioProtocol<DrasaVioMessage>().ReadMessage(new MemoryStream(reader.ReadBytes((int)reader.ReadUInt32())));
                Assert.Equal((long)DrasaVioProtocolCodes.UnkownCommand, reply.ErrorMessage.Code);
                Assert.StartsWith(message, reply.ErrorMessage.Message);
                // After the error reply the service closes the connection, so the next read hits
                // end of stream.
                Assert.Throws<EndOfStreamException>(() => reader.ReadUInt32());
            }
        }

        [Fact]
        public void LogLinesSentToTheLogSocketAreLoggedUnderTheSendersName()
        {
            var memory = new MemoryAppender();
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Configured = true;
            var root = hierarchy.Root;
            // A MemoryAppender on the root logger sees the events of every logger, including those
            // the service writes for the log socket. It is removed in finally so other tests do
            // not collect into it.
            root.AddAppender(memory);
            try
            {
                using (var client = new TcpClient("127.0.0.2", 7455))
                {
                    var writer = new BinaryWriter(client.GetStream());
                    // The first frame names the logger and each later frame is one line logged
                    // under it; each frame is a uint byte count followed by UTF-16 text.
                    foreach (var text in new[] { "Remote.Sender", "first line", "second line" })
                    {
                        byte[] bytes = Encoding.Unicode.GetBytes(text);
                        writer.Write((uint)bytes.Length);
                        writer.Write(bytes);
                    }
                }
                LoggingEvent[] events = null;
                // The test polls up to 50 times at 100 ms until both lines have arrived.
                for (int i = 0; i < 50 && (events == null || events.Length < 2); i++)
                {
                    Thread.Sleep(100);
                    events = memory.GetEvents().Where(e => e.LoggerName == "Remote.Sender").ToArray();
                }
                Assert.Equal(new[] { "first line", "second line" }, events.Select(e => e.RenderedMessage));
                // Remote lines are logged at Debug.
                Assert.All(events, e => Assert.Equal(Level.Debug, e.Level));
            }
            finally
            {
                root.RemoveAppender(memory);
            }
        }

        [Fact]
        public void ALaterRegistrationOfARequestTypeReplacesTheFactory()
        {
            // Registering again for the same request type replaces the settings handler, so the
            // request now reaches FixedReplyFactory.
            service.Core.AddHandlerFactory(typeof(DrasaVioSettingsRequest), new FixedReplyFactory());
            try
            {
                var reply = service.Send(SettingRequest("x"));
                Assert.Equal(99L, reply.ErrorMessage.Code);
                // The context the service passes to handlers reports the machine's
                // Environment.UserDomainName as its primary domain.
                Assert.Equal(Environment.UserDomainName, reply.ErrorMessage.Message);
            }
            finally
            {
                // Putting the settings factory back undoes the replacement; the NotFound reply
                // after finally proves the restore took effect.
                service.Core.AddHandlerFactory(typeof(DrasaVioSettingsRequest), new SettingsMessageHandlerFactory());
            }
            Assert.Equal(DrasaVioSettingsResponseStatus.NotFound, service.Send(SettingRequest("x")).SettingsResponseMessage.Status);
        }

        /// <summary>
        /// Acts as its own factory and handler: every context gets this same instance, and each
        /// message is answered with code 99 and the context's domain name.
        /// </summary>
        sealed class FixedReplyFactory : IMessageHandlerFactory, IMessageHandler
        {
            public IMessageHandler CreateNewMessageHandler(IAuthContext context) { return this; }

            public DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
            {
                return new DrasaVioMessage { ErrorMessage = new DrasaVioErrorMessage { Code = 99, Message = context.PrimaryDomainName } };
            }

            public void Dispose() { }
        }
    }

    /// <summary>
    /// The directory user lookup against the stand-in directory.
    /// </summary>
    public class LdapConnectorTests : IClassFixture<SlapdFixture>
    {
        const string ServiceUser = "svc-lookup";
        readonly SlapdFixture directory;

        /// <summary>
        /// Reflection overwrites the static allowed-user list before any test in the class runs, so
        /// ServiceUser counts as a service user.
        /// </summary>
        static LdapConnectorTests()
        {
            // The shipped list of service users that look up with an anonymous bind is empty.
            typeof(Constants).GetField("ALLOWED_LDAP_USERNAMES").SetValue(null, new[] { ServiceUser });
        }

        public LdapConnectorTests(SlapdFixture directory)
        {
            this.directory = directory;
        }

        LdapConnector Connector()
        {
            // The filter's $USERNAME placeholder takes the looked-up name; the connector binds as
            // the fixture's admin account.
            return new LdapConnector("LDAP://127.0.0.1:" + directory.Port + "/DC=example,DC=com", SlapdFixture.Admin, "secret",
                "(sAMAccountName=$USERNAME)");
        }

        void AddUser(string name, string expires = null)
        {
            // Builds an LDIF entry under CN=Users and adds it with ldapadd; accountExpires is
            // written only when given.
            directory.Ldap("ldapadd", "", string.Format("dn: CN={0},CN=Users,DC=example,DC=com\nobjectClass: user\ncn: {0}\nsAMAccountName: {0}\n{1}",
                name, expires == null ? "" : "accountExpires: " + expires + "\n"));
        }

        [Fact]
        public void AServiceUserLookupLeavesTheBindAccountForLaterLookups()
        {
            AddUser(ServiceUser);
            AddUser("carol");
            var connector = Connector();
            // Looking up the service user first must not change the bind, so the next ordinary
            // lookup still succeeds.
            Assert.Equal(ServiceUser, connector.retrieveUser(ServiceUser).Username);
            Assert.Equal("carol", connector.retrieveUser("carol").Username);
        }

        [Fact]
        public void AnExpiryBecomesValidUntilAndAnAccountThatNeverExpiresHasNone()
        {
            var expiry = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // long.MaxValue and 0 both mean the account never expires, so ValidUntil stays null. A
            // FILETIME value becomes ValidUntil, which equals the expiry once converted to UTC.
            AddUser("dave", long.MaxValue.ToString());
            AddUser("erin", "0");
            AddUser("frank", expiry.ToFileTimeUtc().ToString());
            var connector = Connector();
            Assert.Null(connector.retrieveUser("dave").ValidUntil);
            Assert.Null(connector.retrieveUser("erin").ValidUntil);
            Assert.Equal(expiry, connector.retrieveUser("frank").ValidUntil.Value.ToUniversalTime());
        }
    }
}
