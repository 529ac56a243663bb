using System;
using System.Threading;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace Melvator.DrasaVio.Settings
{
    public static class GlobalSettings
    {
        /// <summary>
        /// Setting that holds a log4net level name (e.g. DEBUG) or value.
        /// </summary>
        public const string LOG_THRESHOLD = "LogThreshold";

        internal static readonly AutoResetEvent ReloadRequested = new AutoResetEvent(false);

        /// <summary>
        /// The level value below which nothing is logged: the LogThreshold setting when set,
        /// otherwise the level of log4net's root logger.
        /// </summary>
        public static int GetEffectiveLogThreshold(ISettings settings)
        {
            string setting = settings == null ? null : settings.GetString(LOG_THRESHOLD, null);
            if (!string.IsNullOrEmpty(setting))
            {
                int value;
                if (int.TryParse(setting, out value))
                {
                    return value;
                }
                Level level = LogManager.GetRepository().LevelMap[setting];
                if (level != null)
                {
                    return level.Value;
                }
            }
            var hierarchy = LogManager.GetRepository() as Hierarchy;
            Level root = hierarchy == null ? null : hierarchy.Root.EffectiveLevel;
            return root == null ? Level.All.Value : root.Value;
        }

        /// <summary>
        /// Asks the cache coordinator for a reload now rather than at its next interval.
        /// </summary>
        public static void SignalReload()
        {
            ReloadRequested.Set();
        }
    }
}
