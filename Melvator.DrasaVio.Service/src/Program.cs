/*
 * Runs a Windows service whose work lives in LanriTraCore. Main hands a LanriTra to
 * ServiceBase.Run, and OnStart returns at once after starting a thread that sets up logging, hooks
 * a named global event for log flushing, and retries the core start every 10 seconds. OnStop stops
 * the core under the same lock those start attempts take, switches logging off through an embedded
 * config, and drops the event registration. The constructor adds the preshutdown control to
 * ServiceBase's private accepted-commands field by reflection, and OnCustomCommand turns that
 * control into ServiceBase's normal stop path, with Preshutdown set for its duration. Each signal
 * of the trigger event flushes buffered log appenders and re-arms the wait once the event is
 * clear.
 */
using Melvator.DrasaVio.Logging;
using Melvator.Util;
using log4net;
using log4net.Appender;
using log4net.Config;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace Melvator.DrasaVio.Service
{
    /// <summary>
    /// Service host for LanriTraCore; every event-log write in this class goes through
    /// SafeWriteEntry, so an event-log failure never interrupts start or stop.
    /// </summary>
    public class LanriTra : ServiceBase
    {
        /// <summary>
        /// Optional file next to the entry assembly; GetLog4netFile returns its path only when it
        /// exists, and ConfigureLogging then watches it so that edits apply without a restart.
        /// </summary>
        private const string CONFIG_FILE_LOGGING = "log4net.override.xml";
        /// <summary>
        /// Embedded resource names; GetManifestResourceStream(Type, string) prefixes them with the
        /// namespace of Program, so the files must be embedded under that namespace.
        /// </summary>
        private const string CONFIG_FILE_LOGGING_DEFAULT = "log4net.default.xml";
        private const string CONFIG_FILE_LOGGING_OFF = "log4net.off.xml";
        /// <summary>
        /// Event log source for every entry this class writes.
        /// </summary>
        private const string EVENT_SOURCE = "DrasaVio";
        /// <summary>
        /// Written by the start thread, then stopped and set to null by OnStop.
        /// </summary>
        private LanriTraCore serviceCore;
        public const string SERVICE_MUTEX = @"Global\CSALService";
        /// <summary>
        /// The Global\ prefix puts the event in the kernel namespace shared by all sessions; this
        /// service only opens it, so when nothing has created it the flush trigger stays off.
        /// </summary>
        public const string TRIGGER_EVENT = @"Global\CSTriggerEvent";
        private EventWaitHandle trigger;
        /// <summary>
        /// Registration of trigger with the thread pool; it is null while OnTrigger runs and after
        /// OnStop.
        /// </summary>
        private RegisteredWaitHandle threadPoolWaiter;
        // Set by OnStop under the lock each start attempt holds, so no attempt follows the stop, not
        // even one of a core that did not exist yet when OnStop ran.
        private bool stopped;
        /// <summary>
        /// Four-part assembly version, shown in the start message.
        /// </summary>
        public static readonly string DrasaVioVersion = typeof(LanriTra).Assembly.GetName().Version.ToString();

        /// <summary>
        /// True only while OnCustomCommand hands a preshutdown control to the stop path, so code
        /// run by OnStop can tell that case from a plain stop.
        /// </summary>
        public bool Preshutdown { get; private set; }
        /// <summary>
        /// AutoLog is off because this class writes its own event entries; ConfigurePreshutdown
        /// throws InvalidOperationException out of the constructor when the reflected field is
        /// absent.
        /// </summary>
        public LanriTra()
        {
            this.AutoLog = false;
            this.CanStop = true;
            this.CanPauseAndContinue = false;
            this.CanHandlePowerEvent = false;
            this.CanShutdown = false;
            this.ConfigurePreshutdown();
        }

        protected override void OnStart(string[] args)
        {

            try
            {
                // Asks the service control manager for 30 more seconds of start time; any failure
                // of that request is ignored.
                RequestAdditionalTime(30000);
            }
            catch (Exception)
            {
            }
            // The core start runs on its own thread, so OnStart returns however long start
            // attempts keep being retried.
            new Thread(new ParameterizedThreadStart(StartServiceCore)).Start();
        }
        /// <summary>
        /// Swallows every exception from EventLog.WriteEntry, so an event-log failure never reaches
        /// the caller.
        /// </summary>
        private static void SafeWriteEntry(string source, string message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(source, message, type);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Order matters: the core is stopped and stopped is set inside the lock first, then
        /// logging is switched off, and the trigger wait is unregistered before its handle is
        /// disposed.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                RequestAdditionalTime(30000); //If the service is busy when we shutdown, we need time to exit cleanly
            }
            catch (Exception)
            {
            }
            SafeWriteEntry(EVENT_SOURCE, "Stopping DrasaVio Service.", EventLogEntryType.Information);
            // Because this is the same lock each start attempt takes, a StartService in progress
            // finishes before StopService runs, and the flag set here makes the start loop return
            // at its next check.
            lock (this)
            {
                if (serviceCore != null)
                    serviceCore.StopService();
                stopped = true;
            }
            base.OnStop();
            serviceCore = null;

            // Stop logging
            StopLogging();

            // Unregister(null) cancels the pending wait without signalling any handle.
            if (threadPoolWaiter != null)
            {
                threadPoolWaiter.Unregister(null);
                threadPoolWaiter = null;
            }
            if (trigger != null)
                trigger.Dispose();

            SafeWriteEntry(EVENT_SOURCE, "DrasaVio Service Stopped.", EventLogEntryType.Information);
        }

        /// <summary>
        /// Hooks unhandled exceptions and configures logging before the first core start attempt,
        /// so later failures reach both the event log and log4net.
        /// </summary>
        private void StartServiceCore(object state)
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            SafeWriteEntry(EVENT_SOURCE, string.Format("Starting DrasaVio Service. (v {0})", DrasaVioVersion), EventLogEntryType.Information);

            ConfigureLogging();

            // Open the existing EventWaitHandle and register it through the ThreadPool
            try
            {
                // OpenExisting throws WaitHandleCannotBeOpenedException when the event does not
                // exist; that is caught and the service runs without the flush trigger. The wait
                // has no timeout (-1) and fires once, and OnTrigger registers it again.
                trigger = EventWaitHandle.OpenExisting(TRIGGER_EVENT);
                threadPoolWaiter = ThreadPool.RegisterWaitForSingleObject(trigger, OnTrigger, this, -1, true);
            }
            catch (WaitHandleCannotBeOpenedException) { }

            // The loop uses the local core, since OnStop may set the field to null while attempts
            // go on.
            var core = serviceCore = new LanriTraCore();
            var serviceOk = false;
            // Retries every 10 seconds until StartService succeeds or the service is stopped; a
            // partial start is stopped each time so the next attempt begins clean.
            do
            {
                try
                {
                    lock (this)
                    {
                        if (stopped) return;
                        core.StartService();
                    }
                    serviceOk = true;
                }
                catch (Exception)
                {
                    // The 10-second sleep is outside the lock, so OnStop is never held up by it.
                    core.StopService();
                    Thread.Sleep(10000);
                }
            } while (!serviceOk);

            SafeWriteEntry(EVENT_SOURCE, "DrasaVio Service Started.", EventLogEntryType.Information);

            var disableUntil = 0L;

            // The value is read as Unix seconds; a missing or non-numeric value leaves
            // disableUntil at 0, which is never later than now, so no warning is written.
            long.TryParse(RegistryUtilities.GetRegistrySetting("DrasaVioCoreDisableUntil"), out disableUntil);

            // This block only writes a warning; the core has already been started above, whatever
            // the stored time.
            if (disableUntil > DateTimeHelper.ToUnixTimestamp(DateTime.UtcNow))
            {
                SafeWriteEntry(
                    EVENT_SOURCE, 
                    "DrasaVio Core is disabled (possibly from a prior crash).\n"
                    + "The disabled flag will expire at " + DateTimeHelper.ParseUnixTimestamp(disableUntil).ToString() + ".\n"
                    + "The next reboot *after* that time will try to re-enable the DrasaVio Core.\n"
                    + "To try enabling now, delete the registry value 'DrasaVioCoreDisableUntil' under 'HKLM\\SOFTWARE\\Melvator Software\\DrasaVio\\Settings', and then reboot.",
                    EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Returns the full path of the override file beside the entry assembly, or null when that
        /// file does not exist.
        /// </summary>
        public static string GetLog4netFile()
        {
            var customLog4netFile = System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), CONFIG_FILE_LOGGING);
            if (System.IO.File.Exists(customLog4netFile))
                return customLog4netFile;
            return null;
        }

        private void ConfigureLogging()
        {
            // LogContext.Init runs before any configuration, even when configuration then fails.
            LogContext.Init();
            try
            {
                var customLog4netFile = GetLog4netFile();
                if (customLog4netFile != null)
                {
                    // Configure and watch Log4Net config file
                    XmlConfigurator.ConfigureAndWatch(new FileInfo(customLog4netFile));
                }
                else
                {
                    // Use default config
                    using (var configFile = typeof(Program).Assembly.GetManifestResourceStream(typeof(Program), CONFIG_FILE_LOGGING_DEFAULT))
                        XmlConfigurator.Configure(configFile);
                }

            }
            catch (Exception e)
            {
                // Any failure falls back to log4net's basic configuration and records the reason
                // in the event log.
                BasicConfigurator.Configure();
                LanriTra.SafeWriteEntry(EVENT_SOURCE, string.Format("Could not configure logging: {0}", e.Message), EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Replaces the active configuration with the embedded off config, and falls back to basic
        /// configuration on failure.
        /// </summary>
        private void StopLogging()
        {
            try
            {
                using (var configFile = typeof(Program).Assembly.GetManifestResourceStream(typeof(Program), CONFIG_FILE_LOGGING_OFF))
                    XmlConfigurator.Configure(configFile);
            }
            catch (Exception e)
            {
                BasicConfigurator.Configure();
                LanriTra.SafeWriteEntry(EVENT_SOURCE, string.Format("Could not unconfigure logging: {0}", e.Message), EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Writes to the event log first, which works even when log4net is not configured, then
        /// logs a fatal entry; a thrown object that is not an Exception gives placeholder text and
        /// a null exception to log4net.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Exception exception = args.ExceptionObject as Exception;
            string message = exception == null ? "<no message>" : exception.Message;
            string stackTrace = exception == null ? "<no stack>" : exception.StackTrace;

            SafeWriteEntry(EVENT_SOURCE, string.Format("Unhandled top-level exception: {0}\n{1}", message, stackTrace), EventLogEntryType.Error);

            var log = LogManager.GetLogger(typeof(Program));

            // IsTerminating tells whether the runtime ends the process after this handler.
            if (args.IsTerminating)
                log.Fatal("Caught unhandled exception during termination.", exception);
            else
                log.Fatal("Caught unhandled exception.", exception);
        }

        /// <summary>
        /// Thread-pool callback; state is the LanriTra passed when the wait was registered, and
        /// timedOut is ignored because the wait has no timeout.
        /// </summary>
        public static void OnTrigger(Object state, bool timedOut)
        {
            (state as LanriTra).OnTrigger();
        }

        /// <summary>
        /// The registration fires only once, so it is released here and made again at the end;
        /// polling once a second until the event is clear keeps the new registration from firing at
        /// once on the same signal.
        /// </summary>
        private void OnTrigger()
        {
            // Unregister the wait handle
            if (threadPoolWaiter != null)
            {
                threadPoolWaiter.Unregister(null);
                threadPoolWaiter = null;
            }

            // Flush logs
            FlushLogs();

            // Wait until event no longer signaled before reregistering handle
            while (this.trigger.WaitOne(0, false))
            {
                Thread.Sleep(1000);
            }

            // Register for further trigger events
            this.threadPoolWaiter = ThreadPool.RegisterWaitForSingleObject(trigger, OnTrigger, this, -1, true);
        }


        /// <summary>
        /// Only appenders deriving from BufferingAppenderSkeleton hold events to flush; all others
        /// are passed over.
        /// </summary>
        public static void FlushLogs()
        {
            foreach (var appender in LogManager.GetRepository().GetAppenders())
            {
                var b = appender as BufferingAppenderSkeleton;
                if (b != null)
                    b.Flush();
            }
        }

        // use SetServiceStatus to set preshutdown timeout
        [DllImport("advapi32.dll", EntryPoint = "SetServiceStatus")]
        internal static extern bool SetServiceStatus(IntPtr hServiceStatus, ref SERVICE_STATUS lpServiceStatus);

        /// <summary>
        /// Values follow the Win32 service state codes.
        /// </summary>
        public enum SERVICE_STATE : uint
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }

        /// <summary>
        /// Field order and 32-bit sizes follow the native SERVICE_STATUS layout that
        /// SetServiceStatus reads.
        /// </summary>
        public struct SERVICE_STATUS
        {
            public int serviceType;
            public int currentState;
            public int controlsAccepted;
            public int win32ExitCode;
            public int serviceSpecificExitCode;
            public int checkPoint;
            public int waitHint;
        }

        /// <summary>
        /// Needs an NT-based OS at version 6.0.6001 or later; below that it returns without
        /// changing anything.
        /// </summary>
        private void ConfigurePreshutdown()
        {
            // Skip if the OS does not support it
            var v6001 = new Version(6, 0, 6001); // Vista with SP1 seems to support it
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || Environment.OSVersion.Version < v6001)
                return; // well, we tried

            const int serviceControlAcceptPreshutdown = 0x00000100;

            // ServiceBase.acceptedCommands is private
            // So we use reflection to fetch the acceptedCommands field and update it to add preshutdown support
            FieldInfo accCmdFieldInfo = typeof(ServiceBase).GetField("acceptedCommands", BindingFlags.NonPublic | BindingFlags.Instance);
            if (accCmdFieldInfo == null) // Fail if not found
                throw new InvalidOperationException("Private field acceptedCommands not found on ServiceBase");
            // The flag is ORed into the current value, so every control ServiceBase already
            // accepts stays accepted.
            int accCmd = (int)accCmdFieldInfo.GetValue(this);
            accCmd |= serviceControlAcceptPreshutdown;
            accCmdFieldInfo.SetValue(this, accCmd); // Update with flag added
        }

        /// <summary>
        /// ServiceBase passes control codes it does not handle itself to this method; only 0x0F,
        /// the preshutdown control, is acted on, and any other code is ignored.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            const int serviceControlPreShutdown = 0x0000000F;
            if (command == serviceControlPreShutdown)
            {
                // Intercept callback to preserve ServiceBase logic
                MethodInfo callbackMethodInfo = typeof(ServiceBase).GetMethod("ServiceCommandCallback", BindingFlags.NonPublic | BindingFlags.Instance);
                if (callbackMethodInfo == null) // Fail if not found
                    throw new InvalidOperationException("Private method ServiceCommandCallback not found on ServiceBase");

                try
                {
                    // Send SetServiceStatus first to extend timeout
                    SERVICE_STATUS serviceStatus = new SERVICE_STATUS();
                    // Reports stop-pending with checkpoint 1 for an own-process service (type 16);
                    // waitHint stays 0 from the default struct.
                    serviceStatus.currentState = (int)SERVICE_STATE.SERVICE_STOP_PENDING;
                    serviceStatus.serviceType = 16;
                    serviceStatus.serviceSpecificExitCode = 0;
                    serviceStatus.checkPoint = 1;
                    SetServiceStatus(this.ServiceHandle, ref serviceStatus);

                    // Mark that the stop comes from preshutdown
                    this.Preshutdown = true;

                    // Now hand over as a normal stop request, which invokes OnStop
                    callbackMethodInfo.Invoke(this, new object[] { 1 });
                }
                finally
                {
                    // Cleared even when the invoked stop throws, so Preshutdown never stays true
                    // after this call.
                    this.Preshutdown = false;
                }
            }
        }


    }

    static class Program
    {
        static void Main(string[] args)
        {
            // ServiceBase.Run blocks until the service stops.
            ServiceBase.Run(new LanriTra());
        }
    }
}
