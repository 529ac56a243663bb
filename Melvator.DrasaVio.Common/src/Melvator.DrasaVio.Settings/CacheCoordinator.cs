/*
 * Keeps the registered caches loaded. Start loads them once on the calling thread, then a
 * background thread reloads them after every interval or when GlobalSettings.ReloadRequested is
 * signalled, until Dispose sets the stopping event. Each reload loads the caches in the order they
 * were added, each inside its own write lock. It then bumps GlobalSettings' reload count and calls
 * every post-process step, telling it whether all loads succeeded. Configure, Add and
 * AddPostProcess come before Start, because the reload thread reads the interval and both lists
 * without a lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using Melvator.Configuration;

namespace Melvator.DrasaVio.Settings
{
    /// <summary>
    /// Called after each reload with the context given to AddPostProcess and whether every cache
    /// loaded without an exception.
    /// </summary>
    public delegate void CachePostProcess(object context, bool loaded);

    /// <summary>
    /// Reloads its caches, each under its own write lock, at Start and then every
    /// CacheReloadSeconds (default 300) or when GlobalSettings.SignalReload asks; after each
    /// reload it runs the post-process steps.
    /// </summary>
    public class CacheCoordinator : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CacheCoordinator));

        private readonly List<ICacheCoordinated> caches = new List<ICacheCoordinated>();
        private readonly List<KeyValuePair<CachePostProcess, object>> postProcesses = new List<KeyValuePair<CachePostProcess, object>>();
        private readonly ManualResetEvent stopping = new ManualResetEvent(false);
        private TimeSpan interval = TimeSpan.FromSeconds(300);
        private Thread thread;

        public void Configure(IConfiguration config)
        {
            // Seconds come from the CacheReloadSeconds setting, or 300 when it is unset.
            interval = TimeSpan.FromSeconds(ConfigUtil.GetLong(config, "CacheReloadSeconds", 300));
        }

        public void Add(ICacheCoordinated cache)
        {
            // A null cache is dropped here rather than failing at every reload.
            if (cache != null)
            {
                caches.Add(cache);
            }
        }

        public void AddPostProcess(CachePostProcess postProcess, object context)
        {
            postProcesses.Add(new KeyValuePair<CachePostProcess, object>(postProcess, context));
        }

        /// <summary>
        /// Loads every cache once, then goes on reloading on a background thread.
        /// </summary>
        public void Start()
        {
            // The first load runs on the caller's thread, so Start returns only after every cache
            // and post-process step has run once.
            Reload();
            thread = new Thread(Run) { IsBackground = true, Name = "CacheCoordinator" };
            thread.Start();
        }

        private void Run()
        {
            var handles = new WaitHandle[] { stopping, GlobalSettings.ReloadRequested };
            // WaitAny returns 0 when stopping is set, which ends the loop. Index 1 (a reload
            // request) or a timeout after the interval leads to a reload. ReloadRequested
            // auto-resets, so several requests made during one wait collapse into a single reload.
            while (WaitHandle.WaitAny(handles, interval) != 0)
            {
                Reload();
            }
        }

        private void Reload()
        {
            bool loaded = true;
            foreach (ICacheCoordinated cache in caches)
            {
                try
                {
                    cache.AcquireWriteLock();
                    // The lock is released even if LoadCache throws. If AcquireWriteLock itself
                    // throws, nothing is released and the error is logged as a load failure.
                    try
                    {
                        cache.LoadCache();
                    }
                    finally
                    {
                        cache.ReleaseWriteLock();
                    }
                }
                catch (Exception e)
                {
                    // One failed cache does not stop the others from loading; it only makes loaded
                    // false for the post-process steps.
                    loaded = false;
                    log.Error("Cache load failed: " + cache.GetType().Name, e);
                }
            }
            // The count rises only after every write lock is released, so GetEffectiveLogThreshold
            // rereads a threshold only once the new settings are in place.
            GlobalSettings.CacheReloaded();
            foreach (var postProcess in postProcesses)
            {
                try
                {
                    // Each step gets its own context. An exception in one step is logged and the
                    // remaining steps still run.
                    postProcess.Key(postProcess.Value, loaded);
                }
                catch (Exception e)
                {
                    log.Error("Cache post-process failed", e);
                }
            }
        }

        public void Dispose()
        {
            // Setting the event wakes the reload thread from its wait. Join then waits for any
            // reload in progress to finish before Dispose returns.
            stopping.Set();
            if (thread != null)
            {
                thread.Join();
                thread = null;
            }
        }
    }
}
