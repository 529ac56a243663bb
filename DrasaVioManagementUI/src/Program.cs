/*
 * Starts the Windows Forms manager: logging is set up first, then the main form runs, and any
 * exception escaping either is shown in a message box. Logging is configured from an XML file
 * beside the entry assembly, and the code falls back to log4net's basic configuration plus an
 * event-log warning if that setup throws.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;

using log4net;
using log4net.Config;

namespace DrasaVioManagementUI
{
    static class Program
    {

        /// <summary>
        /// Log4Net configuration
        /// </summary>
        private const String CONFIG_FILE_LOGGING = "log4net_manager.xml";
        private const String CONFIG_FILE_LOGGING_DEFAULT = "log4net.default.xml";
        private const String EVENT_SOURCE = "DrasaVio";
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // Configured before the first log call so the startup message reaches the
                // configured appenders.
                ConfigureLogging();
                log.InfoFormat("Starting DrasaVio Data Manager");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new DrasaVioManagementForm());
            }
            catch (Exception e)
            {
                // The full exception text, including the stack trace, is shown.
                MessageBox.Show(e.ToString());
            }
        }


        static private void ConfigureLogging()
        {
            Melvator.DrasaVio.Logging.LogContext.Init();

            try
            {
                string logConfig = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), CONFIG_FILE_LOGGING);
                // A missing file is not an error; no configuration or fallback is applied then.
                if (File.Exists(logConfig))
                {
                    // Watching reloads the configuration whenever the file changes while running.
                    XmlConfigurator.ConfigureAndWatch(new FileInfo(logConfig));
                }
            }
            catch (Exception e)
            {
                BasicConfigurator.Configure();
                EventLog.WriteEntry(
                    EVENT_SOURCE,
                    String.Format("Could not configure logging: {0}", e.Message),
                    EventLogEntryType.Warning);
            }
        }
    }
}
