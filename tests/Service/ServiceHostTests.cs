using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using log4net;
using log4net.Ext.ECFileStream;
using log4net.Util;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.WindowsRegistry;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service;
using Melvator.DrasaVio.Service.Connectors;
using Melvator.DrasaVio.Settings;
using Melvator.Util;
using Xunit;

namespace Security.Tests.Service
{
    /// <summary>
    /// The whole service as the service manager runs it: LanriTra's start and stop.
    /// </summary>
    [Collection("ServiceHost")]
    public sealed class ServiceHostTests : IDisposable
    {
        /// <summary>
        /// Exposes the protected start and stop entry points so a test can run them directly.
        /// </summary>
        class Host : LanriTra
        {
            public void Start() { OnStart(new string[0]); }
            public void Stop() { OnStop(); }
        }

        /// <summary>
        /// Entries older than this instance's creation belong to earlier tests and are ignored.
        /// </summary>
        readonly DateTime since = DateTime.Now;

        public void Dispose()
        {
            RegistryUtilities.ClearSubKey(RegistryUtilities.SETTINGS_PATH, "DSCache");
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryUtilities.SETTINGS_PATH))
                key.DeleteValue("DrasaVioCoreDisableUntil", false);
            // Resetting log4net drops the appenders and settings a started service set up before
            // the next test runs.
            LogManager.GetRepository().ResetConfiguration();
        }

        EventLogEntry[] Entries()
        {
            // Reads every event log on the machine, not just the service's own, keeping the
            // entries written since this test began.
            return EventLog.GetEventLogs().SelectMany(l => l.Entries.Cast<EventLogEntry>())
                .Where(e => e.TimeGenerated >= since).ToArray();
        }

        EventLogEntry WaitForEntry(string text, int seconds = 15)
        {
            // Polls ten times a second, so the default of 15 seconds is 150 tries, before giving
            // up with a TimeoutException.
            for (int i = 0; i < seconds * 10; i++)
            {
                try
                {
                    var entry = Entries().FirstOrDefault(e => e.Message.Contains(text));
                    if (entry != null) return entry;
                }
                catch (Exception)
                {
                    // An entry file still being written reads as malformed; look again.
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("No event log entry: " + text);
        }

        static void SetCached(string name, string value)
        {
            RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, "DSCache", name, value);
        }

        [Fact]
        public void StartAndStopAreLoggedAndAFutureDisableUntilWarns()
        {
            // The disable-until value is a Unix timestamp an hour ahead, which the start reports
            // as a warning while the socket still accepts connections.
            RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, null, "DrasaVioCoreDisableUntil",
                DateTimeHelper.ToUnixTimestamp(DateTime.UtcNow.AddHours(1)).ToString());
            var host = new Host();
            host.Start();
            Assert.Equal(EventLogEntryType.Information, WaitForEntry("Starting DrasaVio Service. (v 1.0.0.0)").EntryType);
            WaitForEntry("DrasaVio Service Started.");
            Assert.Equal(EventLogEntryType.Warning, WaitForEntry("DrasaVio Core is disabled").EntryType);
            using (var client = new TcpClient("127.0.0.1", 7455)) { }

            host.Stop();
            WaitForEntry("Stopping DrasaVio Service.");
            WaitForEntry("DrasaVio Service Stopped.");
            // After the stop nothing listens on the socket, so connecting fails.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 7455));
        }

        [Fact]
        public void AStopWhileTheStartIsRetryingEndsTheRetries()
        {
            // The log connector's address is taken, so every start attempt fails.
            var busy = new TcpListener(IPAddress.Parse("127.0.0.2"), 7455);
            busy.Start();
            try
            {
                var host = new Host();
                host.Start();
                WaitForEntry("Starting DrasaVio Service.");
                // The pause gives the start time to begin retrying before the stop arrives.
                Thread.Sleep(1000);
                host.Stop();
                WaitForEntry("DrasaVio Service Stopped.");
                // The retry sleeps 10 s, then sees the stop and ends without starting.
                Thread.Sleep(11000);
                Assert.DoesNotContain(Entries(), e => e.Message.Contains("Service Started."));
            }
            finally
            {
                busy.Stop();
            }
        }

        [Fact]
        public void AStopBeforeTheStartMadeItsCoreStartsNoCore()
        {
            var host = new Host();
            // Holding the lock each start attempt takes keeps the worker from starting until the
            // stop has come, whichever thread runs first.
            lock (host)
            {
                host.Start();
                host.Stop();
            }
            WaitForEntry("DrasaVio Service Stopped.");
            // The pause gives a late worker time to show itself in the event log or on the socket
            // before the checks.
            Thread.Sleep(3000);
            Assert.DoesNotContain(Entries().Select(e => e.Message), m => m.Contains("Service Started."));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 7455));
        }

        /// <summary>
        /// Asks for all settings through the given send function and returns the response after
        /// checking that no error came back, so any delivery path can be tested.
        /// </summary>
        static DrasaVioSettingsResponse AllSettings(Func<DrasaVioMessage, DrasaVioMessage> send)
        {
            DrasaVioMessage reply = send(new DrasaVioMessage { SettingsRequestMessage = new DrasaVioSettingsRequest { AllSettings = true } });
            Assert.Null(reply.ErrorMessage);
            return reply.SettingsResponseMessage;
        }

        [Fact]
        public void ACoreStoppedAndStartedAgainServesFromAFreshStore()
        {
            // Start, stop, start on one core: the second start must open a fresh store, and
            // serving all settings over the socket with status Ok shows that it works.
            var core = new LanriTraCore();
            core.StartService();
            core.StopService();
            core.StartService();
            try
            {
                Assert.Equal(DrasaVioSettingsResponseStatus.Ok, AllSettings(Handlers.HandlerTestKit.SendOnSocket).Status);
            }
            finally
            {
                core.StopService();
            }
        }

        /// <summary>
        /// Connects the core to the test without a socket: Send raises MessageReceived, which the
        /// core subscribes to, and returns its reply.
        /// </summary>
        sealed class HandConnector : IConnector
        {
            public event DrasaVioMessageHandler MessageReceived;
            public DrasaVioMessage Send(DrasaVioMessage request) { return MessageReceived(request); }
            public void Start() { }
            public void Stop() { }
        }

        [Fact]
        public void ACoreGivenAStoreServesFromThatStore()
        {
            string path = @"Software\CoreTests\" + Guid.NewGuid().ToString("N");
            // Six subkeys under one GUID path hold the store's separate areas, so DeleteSubKeyTree
            // removes them all at the end.
            var store = new RegistryDataStore(Microsoft.Win32.Registry.LocalMachine, path + @"\Keys", path + @"\Hashes",
                path + @"\Settings", path + @"\Dpapi", path + @"\CacheKeys", path + @"\Upns");
            // The setting is written before the core starts, so finding it in the reply shows the
            // core uses this store instead of its configured one.
            store.CreateSetting(new DrasaVioSetting("GivenStore", "yes"));
            var connector = new HandConnector();
            var core = new LanriTraCore(connector, store);
            core.StartService();
            try
            {
                Assert.Contains(AllSettings(connector.Send).SettingPairs, p => p.SettingName == "GivenStore" && p.SettingValue == "yes");
            }
            finally
            {
                core.StopService();
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(path);
            }
        }

        [Fact]
        public void ACoreWhoseConfigurationFailedStartsOnRetryWithItsConnectorsOnce()
        {
            string dataStore = RegistryUtilities.GetRegistrySetting("DataStore");
            // A DataStore type name that cannot be resolved makes StartService throw.
            RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, null, "DataStore", "No.Such.DataStore, Nowhere");
            var core = new LanriTraCore();
            try
            {
                Assert.ThrowsAny<Exception>(() => core.StartService());
                // StopService after the failed start, then a second StartService with the restored
                // setting, must leave the connectors bound exactly once, which the connection
                // checks.
                core.StopService();
                RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, null, "DataStore", dataStore);
                core.StartService();
                using (var client = new TcpClient("127.0.0.1", 7455)) { }
            }
            finally
            {
                // The original DataStore value is restored even if the test fails midway.
                RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, null, "DataStore", dataStore);
                core.StopService();
            }
        }

        [Fact]
        public void SettingsTurnOnSealedDebugFilesAndSquelchTheEventLog()
        {
            string logDir = Path.Combine(TestEnvironment.Root, "logs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(logDir);
            var keys = Sodium.PublicKeyBox.GenerateKeyPair();
            // Cached settings turn on DEBUG logging into encrypted files under logDir, sealed to
            // the generated public key. They also keep warnings matching squelch-me out of the
            // event log.
            SetCached("LogThreshold", "DEBUG");
            SetCached("UNCLogPath", logDir);
            SetCached("LogPublicKey", Sodium.Utilities.BinaryToHex(keys.PublicKey));
            SetCached("EventLogSquelchRegex", "squelch-me");
            var host = new Host();
            host.Start();
            WaitForEntry("DrasaVio Service Started.");
            var log = LogManager.GetLogger("Test.Reconfigure");
            log.Debug("a debug line");
            log.Warn("squelch-me warning");
            log.Warn("visible warning");
            // Flushing before the stop makes the debug lines reach the files.
            LanriTra.FlushLogs();
            host.Stop();
            WaitForEntry("DrasaVio Service Stopped.");

            Assert.Contains(Entries(), e => e.Message.Contains("visible warning"));
            Assert.DoesNotContain(Entries(), e => e.Message.Contains("squelch-me"));
            // Each .elog file is read back by decrypting with the key pair through
            // SealedBoxTransform and then inflating with DeflateStream, so the writer compresses
            // before it encrypts.
            string text = string.Concat(Directory.GetFiles(logDir, "*.elog").Select(f =>
            {
                using (var input = File.OpenRead(f))
                using (var crypto = new CryptoStream(input, new SealedBoxTransform(keys, SealedBoxTransform.Direction.Decrypt), CryptoStreamMode.Read))
                using (var reader = new StreamReader(new DeflateStream(crypto, CompressionMode.Decompress)))
                    return reader.ReadToEnd();
            }));
            Assert.Contains("Test.Reconfigure", text);
            Assert.Contains("a debug line", text);
            // The core's startup line in the files shows that logging to them began before the
            // core started.
            Assert.Contains("Starting DrasaVio Service Core.", text);
        }

        [Fact]
        public void AFailoverNameWithoutAnUnderscoreEndsTheSweepAndTheServiceRuns()
        {
            string logDir = Path.Combine(TestEnvironment.Root, "logs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(logDir);
            // Cached for the start, and served by the store for the reload (the settings cache
            // loads them from this same service).
            SetCached("LogThreshold", "DEBUG");
            SetCached("UNCLogPath", logDir);
            using (var served = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryDataStore.SETTINGS_PATH))
            {
                served.SetValue("LogThreshold", "DEBUG");
                served.SetValue("UNCLogPath", logDir);
            }
            var swept = new ManualResetEvent(false);
            // log4net reports the end of a failover sweep as an internal message. With
            // InternalDebugging on and EmitInternalMessages off, those messages raise LogReceived
            // without being written out.
            LogReceivedEventHandler received = (sender, e) => { if (e.LogLog.Message.Contains("exiting sweep")) swept.Set(); };
            LogLog.LogReceived += received;
            LogLog.EmitInternalMessages = false;
            LogLog.InternalDebugging = true;
            var host = new Host();
            try
            {
                host.Start();
                WaitForEntry("DrasaVio Service Started.");
                // The first sweep runs at start; the event is reset so the next wait sees only the
                // sweep after the reload.
                Assert.True(swept.WaitOne(10000));
                swept.Reset();
                var failover = (UniqueFileAppender)LogManager.GetRepository().GetAppenders().First(a => a.Name == "Failover");
                // A file pattern with no underscore is the case the sweep must end on, and the
                // service must keep accepting connections afterwards.
                failover.FilePattern = Path.Combine(logDir, "failover.elog");
                GlobalSettings.SignalReload();
                Assert.True(swept.WaitOne(10000));
                using (var client = new TcpClient("127.0.0.1", 7455)) { }
            }
            finally
            {
                host.Stop();
                // The served values and the LogLog switches are put back so later tests log as
                // before.
                using (var served = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryDataStore.SETTINGS_PATH))
                {
                    served.DeleteValue("LogThreshold");
                    served.DeleteValue("UNCLogPath");
                }
                LogLog.InternalDebugging = false;
                LogLog.EmitInternalMessages = true;
                LogLog.LogReceived -= received;
            }
        }
    }
}
