using System;
using System.Runtime.CompilerServices;
using System.Threading;
using log4net;
using log4net.Core;

namespace Melvator.DrasaVio.Settings
{
    public static class GlobalSettings
    {
        /// <summary>
        /// Setting that holds a log4net level name (e.g. DEBUG) or value.
        /// </summary>
        public const string LOG_THRESHOLD = "LogThreshold";

        internal static readonly AutoResetEvent ReloadRequested = new AutoResetEvent(false);

        private static readonly object sync = new object();
        private static int reloads;
        private static readonly ConditionalWeakTable<ISettings, int[]> thresholds = new ConditionalWeakTable<ISettings, int[]>();

        /// <summary>
        /// The level value below which the service leaves details out: the LogThreshold setting
        /// when set, otherwise INFO. It is read once per settings object and cache reload, so a
        /// request that arrives while a reload holds the settings' write lock does not wait for it
        /// (the reload may itself wait for that request's reply).
        /// </summary>
        public static int GetEffectiveLogThreshold(ISettings settings)
        {
            if (settings == null)
            {
                return Level.Info.Value;
            }
            int reload;
            int[] cached;
            lock (sync)
            {
                reload = reloads;
                if (thresholds.TryGetValue(settings, out cached) && cached[0] == reload)
                {
                    return cached[1];
                }
            }
            int threshold = ReadLogThreshold(settings);
            lock (sync)
            {
                thresholds.Remove(settings);
                thresholds.Add(settings, new[] { reload, threshold });
            }
            return threshold;
        }

        private static int ReadLogThreshold(ISettings settings)
        {
            string setting = settings.GetString(LOG_THRESHOLD, null);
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
            return Level.Info.Value;
        }

        /// <summary>
        /// Called by the cache coordinator after each reload, with the write locks released.
        /// </summary>
        internal static void CacheReloaded()
        {
            lock (sync)
            {
                reloads++;
            }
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
