/*
 * Checks that AuditLog entries reach a per-subsystem logger at the level of the call and carry a
 * combined user name and the AuditLog subsystem property. Success logs at Info, Warn at Warn and
 * Failure at Error. The LogThreshold setting, read through the context's settings, filters the
 * entries, and a call with no context is never filtered. The test logs through a Context stub,
 * captures events with HandlerTestKit.Logged and keeps only the events of the Tokens audit logger.
 */
using System.Linq;
using log4net.Core;
using Melvator.DrasaVio;
using Melvator.DrasaVio.AccessControl;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service.Settings;
using Melvator.DrasaVio.Settings;
using Melvator.Util;
using Security.Tests.Handlers;
using Xunit;

namespace Security.Tests.Service
{
    [Collection("Service")]
    public class AuditLogTests
    {
        /// <summary>
        /// Minimal IAuthContext whose only live parts are the domain name and the swappable
        /// Settings, which AuditLog consults for the threshold.
        /// </summary>
        sealed class Context : IAuthContext
        {
            public IDataStore DataStore { get { return null; } }
            public ISecurity Security { get { return null; } }
            public string PrimaryDomainName { get { return "CORP"; } }
            public ISettings Settings { get; set; }
            public DrasaVioMessage ProcessMessage(DrasaVioMessage request) { return null; }
        }

        [Fact]
        public void AuditEntriesGoToTheAuditLoggerWithUserAndSubsystemAboveTheThreshold()
        {
            var settings = new DataStoreCachingSettings();
            var warnSettings = new DataStoreCachingSettings();
            try
            {
                var context = new Context { Settings = settings };
                var events = HandlerTestKit.Logged(() =>
                {
                    AuditLog.Success(context, "Tokens", "bob", "CORP", "info passes");
                    AuditLog.Warn(null, "Tokens", null, "CORP", "no context, no filter");
                    RegistryUtilities.SetRegistrySetting(RegistryUtilities.SETTINGS_PATH, "DSCache", "LogThreshold", "WARN");
                    // The context switches to a settings object that was not consulted before the
                    // registry change, so the WARN threshold applies to the next call.
                    context.Settings = warnSettings;
                    AuditLog.Success(context, "Tokens", "bob", "CORP", "info suppressed");
                    AuditLog.Failure(context, "Tokens", "bob", null, "error passes");
                }).Where(e => e.LoggerName == "Melvator.DrasaVio.Audit.Tokens").ToArray();

                Assert.Equal(new[] { "info passes", "no context, no filter", "error passes" }, events.Select(e => e.RenderedMessage));
                Assert.Equal(new[] { Level.Info, Level.Warn, Level.Error }, events.Select(e => e.Level));
                Assert.Equal(new[] { @"CORP\bob", "CORP", "bob" }, events.Select(e => e.UserName));
                Assert.All(events, e => Assert.Equal("AuditLog", e.Properties["DrasaVioLoggingSubsystem"]));
            }
            finally
            {
                RegistryUtilities.ClearSubKey(RegistryUtilities.SETTINGS_PATH, "DSCache");
                settings.Dispose();
                warnSettings.Dispose();
            }
        }
    }
}
