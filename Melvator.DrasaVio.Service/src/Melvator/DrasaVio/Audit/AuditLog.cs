using System;

using log4net;
using log4net.Core;

namespace Melvator.DrasaVio.Audit
{
    /// <summary>
    /// Writes audit events straight into the log4net repository under
    /// "Melvator.DrasaVio.Audit.&lt;subsystem&gt;" loggers, so appenders can route them by name.
    /// </summary>
    public static class AuditLog
    {
		#region Constants
		public static readonly string LogName = "DrasaVio Security";
        public static readonly string SourceName = "DrasaVio AuditLog";
		#endregion
		#region Member Fields
		private static readonly ILog log = LogManager.GetLogger(typeof(AuditLog));
		#endregion

        #region Public Interface

        public static void Success(IAuthContext context, string subsystem, string username, string domain, string message)
        {
            LoggingEvent le = CreateLoggingEvent(context, Level.Info, subsystem, username, domain, message);
            if (le != null)
                LogManager.GetRepository().Log(le);
        }
        public static void Warn(IAuthContext context, string subsystem, string username, string domain, string message)
        {
            LoggingEvent le = CreateLoggingEvent(context, Level.Warn, subsystem, username, domain, message);
            if (le != null)
                LogManager.GetRepository().Log(le);
        }
        public static void Failure(IAuthContext context, string subsystem, string username, string domain, string message)
        {
            LoggingEvent le = CreateLoggingEvent(context, Level.Error, subsystem, username, domain, message);
            if (le != null)
                LogManager.GetRepository().Log(le);
        }

        #endregion

        #region Private stuff

        /// <summary>
        /// Returns null when the context's effective threshold is above the event level; callers
        /// then skip logging. With no context nothing is filtered.
        /// </summary>
        private static LoggingEvent CreateLoggingEvent(IAuthContext context, Level level, string subsystem, string username, string domain, string message)
        {
            // if we have a context, check the log settings to see if we should generate the message
            if ((context != null) && (Settings.GlobalSettings.GetEffectiveLogThreshold(context.Settings) > level.Value))
            {
                log.DebugFormat("Suppressing audit entry from {0} due to event threshold", subsystem);
                return null;
            }
				

            // username string will be "domain\username". Check if either are empty and adjust as appropriate for PAP-MODE.
            if ((username == null) && (domain != null))
            {
                // just log domain, as username is blank
                username = domain;
            }
            else if ((username != null) && (domain != null)) 
            {
                // combine domain\username 
                username = domain + @"\" + username;
            }


            // Examples: domain "CORP" with username "bob" gives "CORP\bob"; with username null it
            // gives "CORP"; with domain null, username stays as passed.
            LoggingEventData le = new LoggingEventData();
            le.UserName = username;
            le.LoggerName = "Melvator.DrasaVio.Audit." + subsystem;
            le.Level = level;
            le.Message = message;
            le.TimeStamp = DateTime.Now;
                        
            // The fix flags capture message, user name and domain when the event is created, so
            // later changes to thread context don't alter them.
            LoggingEvent auditEvent = new LoggingEvent(typeof(AuditLog), LogManager.GetRepository(), le, FixFlags.Message | FixFlags.UserName | FixFlags.Domain);
            // Lets appenders and filters tell audit events from ordinary diagnostic logging.
            auditEvent.Properties["DrasaVioLoggingSubsystem"] = "AuditLog";

            return auditEvent;
        }


        #endregion
    }
}
