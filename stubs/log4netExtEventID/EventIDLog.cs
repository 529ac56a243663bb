// Stand-in for log4net's EventID extension (not on NuGet): a logger whose Info/Warn/Error take
// an event id, carried on the event as the "EventID" property that log4net's EventLogAppender
// writes as the entry's event id.
using log4net;
using log4net.Core;

namespace log4net.Ext.EventID
{
    public interface IEventIDLog : ILog
    {
        void Info(int eventId, object message);
        void Warn(int eventId, object message);
        void Error(int eventId, object message);
    }

    public static class EventIDLogManager
    {
        public static IEventIDLog GetLogger(string name)
        {
            return new EventIDLogImpl(LogManager.GetLogger(name).Logger);
        }
    }

    public class EventIDLogImpl : LogImpl, IEventIDLog
    {
        private static readonly System.Type declaringType = typeof(EventIDLogImpl);

        public EventIDLogImpl(ILogger logger) : base(logger)
        {
        }

        public void Info(int eventId, object message)
        {
            Log(Level.Info, eventId, message);
        }

        public void Warn(int eventId, object message)
        {
            Log(Level.Warn, eventId, message);
        }

        public void Error(int eventId, object message)
        {
            Log(Level.Error, eventId, message);
        }

        private void Log(Level level, int eventId, object message)
        {
            if (Logger.IsEnabledFor(level))
            {
                var loggingEvent = new LoggingEvent(declaringType, Logger.Repository, Logger.Name, level, message, null);
                loggingEvent.Properties["EventID"] = eventId;
                Logger.Log(loggingEvent);
            }
        }
    }
}
