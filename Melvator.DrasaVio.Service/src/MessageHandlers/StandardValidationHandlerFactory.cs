using System;
using System.Collections.Generic;
using System.Threading;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.Util;
using Melvator.Configuration;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    /// <summary>
    /// A factory that creates new <see cref="StandardValidationHandler">validation handlers</see>
    /// and maintaines the replay windows shared by all created handlers. 
    /// </summary>
    public class StandardValidationHandlerFactory : IMessageHandlerFactory, IDisposable, IConfigurable
    {
        #region Constructors

        /// <summary>
        /// Destructor, makes sure we don't leak the cleanup thread
        /// </summary>
        ~StandardValidationHandlerFactory()
        {
            Dispose();
        }

        #endregion // Constructors

        #region Properties

        /// <summary>
        /// Gets the length of the interval between each polling of the cleanup thread.
        /// </summary>
        /// <value>
        /// The cleanup polling interval.
        /// </value>
        public TimeSpan CleanupThreadPollingInterval
        {
            get
            {
                return cleanupThreadPollingInterval;
            }
            set
            {
                cleanupThreadPollingInterval = value;
            }
        }
        #endregion // Properties

        #region IDisposable Members

        /// <summary>
        /// Releases all resource used by this object.
        /// </summary>
        public void Dispose()
        {
            // Checked again inside the lock so two concurrent calls stop the thread only once. If
            // no handler was ever created, the thread is null and nothing is cleared.
            if (cleanupThread != null)
            {
                lock (this)
                {
                    if (cleanupThread != null)
                    {
                        log.DebugFormat("Interrupting replay window cleanup thread.");
                        // Clearing the flag before the interrupt makes the loop end once the
                        // interrupted sleep is caught, instead of sleeping again.
                        cleanupThreadRunning = false;
                        cleanupThread.Interrupt();
                        cleanupThread = null;
                    }

                    log.DebugFormat("Clearing all replay windows.");
                    // The write lock keeps handlers from reading the windows while they are
                    // cleared.
                    using (Locker.WriteLock(replayWindowsLock))
                        replayWindows.Clear();

                    log.DebugFormat("Factory dispoal complete.");
                }
            }
        }
        #endregion  // IDisposable Members

        #region IConfigurable Members

        /// <summary>
        /// Configures the factory instance.
        /// </summary>
        /// <param name="config">The configuration element to read used to configure the object.</param>
        public void Configure(IConfiguration config)
        {
            // Cleanup thread polling interval
            long intervalMillis = ConfigUtil.GetLong(config, "OtpReplayWindowCleanupInterval",
                (long)DEFAULT_CLEANUP_THREAD_POLLING_INTERVAL.TotalMilliseconds);

            // The setting is in milliseconds, e.g. 60000 gives one minute; without it the default
            // of 37 s is used. The cleanup thread reads this field before every sleep, so a later
            // change applies from its next cycle.
            cleanupThreadPollingInterval = TimeSpan.FromMilliseconds(intervalMillis);
        }

        #endregion // IConfigurable Members
        #region IMessageHandlerFactory Members

        /// <summary>
        /// Creates a new message handler of the appropriate type.
        /// </summary>
        /// <param name="context">The authentication context to be associated with the handler.</param>
        /// <returns>A new message handler.</returns>
        public IMessageHandler CreateNewMessageHandler(IAuthContext context)
        {

            // The thread starts lazily with the first handler; later calls only pay for the null
            // check.
            StartCleanupThread();

            StandardValidationHandler handler = new StandardValidationHandler();
                // Every handler gets the same dictionary and lock, which is how replay windows are
                // shared between handlers.
                handler.InitializeReplayWindows(replayWindows, replayWindowsLock);
            return handler;
        }
        #endregion // IMessageHandlerFactory Members

        #region Private Methods

        /// <summary>
        /// Starts the cleanup thread to delete expired replay windows and OTP
        /// elements in outstanding replay windows.
        /// </summary>
        private void StartCleanupThread()
        {
            // Same double-checked pattern as Dispose, so concurrent first calls start only one
            // thread.
            if (cleanupThread == null)
            {
                lock (this)
                {
                    if (cleanupThread == null)
                    {
                        log.Debug("Starting replay window cleanup thread.");

                        // Set before Start so the loop condition is already true when the thread
                        // begins.
                        cleanupThreadRunning = true;
                        cleanupThread = new Thread(CleanupReplayWindows);
                        // A background thread does not keep the process alive on shutdown.
                        cleanupThread.IsBackground = true;
                        cleanupThread.Name = "Replay Window Cleanup Thread";
                        cleanupThread.Priority = ThreadPriority.AboveNormal;

                        cleanupThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Cleanup thread that runs in the background and deletes all replay window objects
        /// and OTP elements within them that are due to expire.
        /// </summary>
        private void CleanupReplayWindows()
        {
            log.DebugFormat("Replay window cleanup thread is now running.");

            while (cleanupThreadRunning)
            {
                try
                {
                    log.DebugFormat("Replay window cleanup thread sleeping for {0} ms.", cleanupThreadPollingInterval.TotalMilliseconds);
                    // An interrupt from Dispose usually lands here and ends the sleep early.
                    Thread.Sleep(cleanupThreadPollingInterval);

                    log.Debug("Replay window cleanup thread awake.");

                    uint deletedWindowCount = 0;
                    uint deletedOtpCount = 0;

                    // Lock all replay windows and delete the expired ones.
                    using (Locker.WriteLock(replayWindowsLock))
                    {
                        // A fresh dictionary is built instead of removing entries, because
                        // changing the dictionary during the foreach would throw.
                        Dictionary<string, IList<ReplayWindow>> windowsCopy =
                            new Dictionary<string, IList<ReplayWindow>>(replayWindows.Count);

                        uint beforeCount = 0;
                        uint afterCount = 0;

                        foreach (KeyValuePair<string, IList<ReplayWindow>> userReplayWindowListPair in replayWindows)
                        {
                            IList<ReplayWindow> windowsToCopy = new List<ReplayWindow>();

                            foreach (ReplayWindow window in userReplayWindowListPair.Value)
                            {
                                beforeCount++;

                                if (!window.IsExpired)
                                {
                                    afterCount++;
                                    windowsToCopy.Add(window);
                                }
                            }

                            // Keys whose windows have all expired are left out entirely.
                            if (windowsToCopy.Count > 0)
                                windowsCopy[userReplayWindowListPair.Key] = windowsToCopy;
                        }

                        // E.g. 5 windows before and 3 kept gives 2 deleted; afterCount never
                        // exceeds beforeCount, so the unsigned subtraction cannot wrap.
                        deletedWindowCount = (beforeCount - afterCount);
                        // The kept windows go back into the same dictionary, which every handler
                        // holds, under the write lock so no reader sees a half-built map.
                        replayWindows.Clear();
                        foreach (KeyValuePair<string, IList<ReplayWindow>> kept in windowsCopy)
                            replayWindows[kept.Key] = kept.Value;
                    }

                    log.DebugFormat("Cleaned up {0} replay windows and {1} OATH OTPs.", deletedWindowCount, deletedOtpCount);
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupt is not an error; the loop re-checks the flag and exits only if
                    // Dispose cleared it.
                    log.Debug("Sleep interrupted.");
                }
                catch (ThreadAbortException)
                {
                    log.Debug("Replay window cleanup thread aborting.");
                    // Rethrown so the abort proceeds after logging rather than being swallowed by
                    // the general catch.
                    throw;
                }
                catch (Exception exception)
                {
                    // Any other failure is logged and the loop keeps running, so one bad cycle
                    // doesn't stop cleanup.
                    log.Error("Unepxected exception in replay window cleanup thread.", exception);
                }
            }

            log.Debug("Replay window cleanup thread exiting cleanly.");
        }
        #endregion 

        #region Private Members

        #region Member Data

        // ReSharper disable once InconsistentNaming
        internal static TimeSpan DEFAULT_OTP_REPLAY_WINDOW = TimeSpan.Zero;

        /// <summary>
        /// Default polling interval of the replay window cleanup thread.
        /// </summary>
        // ReSharper disable once InconsistentNaming
        internal static TimeSpan DEFAULT_CLEANUP_THREAD_POLLING_INTERVAL = TimeSpan.FromSeconds(37);

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(StandardValidationHandlerFactory));

        private Thread cleanupThread;
        private bool cleanupThreadRunning;
        private TimeSpan cleanupThreadPollingInterval = DEFAULT_CLEANUP_THREAD_POLLING_INTERVAL;

        private Dictionary<string, IList<ReplayWindow>> replayWindows = new Dictionary<string, IList<ReplayWindow>>();
        private ReaderWriterLockSlim replayWindowsLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        #endregion 
        #endregion // Private Members

    }
}
