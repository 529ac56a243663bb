/*
 * Stores EAP sessions under an upper-cased "DOMAIN\USERNAME" key. The interface defines begin,
 * lookup, removal and clear. The dictionary class implements these without locking. The cleanup
 * subclass guards each call with a reader/writer lock, and every 37 seconds a thread-pool timer
 * rebuilds the dictionary so it keeps only unexpired sessions. Lookups never check expiry
 * themselves, so an expired session stays visible until a sweep, a removal or Clear drops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.Util;

namespace Melvator.DrasaVio.Service.MessageHandlers.NpsRadius
{
    internal interface IEapSessionManager
    {
        void BeginSession(EapSession session);
        bool ContainsSession(string domain, string username);
        EapSession GetSession(string domain, string username);
        void RemoveSession(string domain, string username);
        void Clear();
    }

    /// <summary>
    /// Basic in-memory dictionary-based session storage/management.
    /// </summary>
    class DictionaryEapSessionManager : IEapSessionManager
    {
        /// <summary>
        /// This field is shared with the subclass, which accesses it under its lock and replaces
        /// the whole instance during cleanup.
        /// </summary>
        internal Dictionary<string, EapSession> sessions = new Dictionary<string, EapSession>();
        
        public virtual void BeginSession(EapSession session)
        {
            string key = Key(session);
            // Indexer assignment overwrites an existing session for the same key rather than
            // throwing as Add would.
            sessions[key] = session;
        }

        public virtual bool ContainsSession(string domain, string username)
        {
            string key = Key(domain, username);
            return sessions.ContainsKey(key);
        }

        public virtual EapSession GetSession(string domain, string username)
        {
            string key = Key(domain, username);
            EapSession value;
            // TryGetValue leaves value null when the key is missing, so callers get null instead
            // of an exception.
            sessions.TryGetValue(key, out value);
            return value;
        }

        public virtual void RemoveSession(string domain, string username)
        {
            string key = Key(domain, username);
            // Removing a key that is absent does nothing.
            sessions.Remove(key);
        }

        public virtual void Clear()
        {
            sessions.Clear();
        }

        /// <summary>
        /// Domain "corp" and user "alice" give "CORP\ALICE", and a null domain gives just "ALICE".
        /// Upper-invariant casing makes lookups case-insensitive, and a null username throws.
        /// </summary>
        protected string Key(string domain, string username)
        {
            StringBuilder key = new StringBuilder();
            if (domain != null) key.Append(domain.ToUpperInvariant()).Append('\\');
            key.Append(username.ToUpperInvariant());
            return key.ToString();
        }

        protected string Key(EapSession session)
        {
            return Key(session.Domain, session.Username);
        }
    }

    /// <summary>
    /// Augments the memory-dictionary-based session manager with a timer
    /// that periodically swaps out the session dictionary for a new one
    /// containing only the non-expired sessions.  This is done with a Timer
    /// in order to decouple the clearning-up of session storage from the
    /// processing of client requests (a full enumeration of the dictionary
    /// would be required for the cleanup).
    /// </summary>
    class PeriodicCleanupEapSessionManager : DictionaryEapSessionManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(PeriodicCleanupEapSessionManager));

        /// <summary>
        /// The field keeps the timer referenced for as long as the manager exists.
        /// </summary>
        private Timer cleanupTimer;
        /// <summary>
        /// NoRecursion; Locker lets a method holding this lock call another locking member of this
        /// class.
        /// </summary>
        private ReaderWriterLockSlim readWriteLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Default ctor
        /// </summary>
        public PeriodicCleanupEapSessionManager() : base()
        {
            // The first sweep runs after 37 seconds and then repeats every 37 seconds on
            // thread-pool threads, which is why every override takes the lock.
            this.cleanupTimer = new Timer(this.SessionCleanup, null, 37 * 1000, 37 * 1000);
        }

        public override void BeginSession(EapSession session)
        {
            // The key is computed outside the lock because it depends only on the argument.
            string key = Key(session);
            log.DebugFormat("Beginning session: {0}", key);
            using (Locker.WriteLock(readWriteLock))
            {
                this.sessions[key] = session;
            }
        }

        public override bool ContainsSession(string domain, string username)
        {
            string key = Key(domain, username);
            log.DebugFormat("Check for session: {0}", key);
            // A read lock lets lookups run concurrently while excluding writers and the sweep.
            using (Locker.ReadLock(readWriteLock))
            {
                return this.sessions.ContainsKey(key);
            }
        }

        public override EapSession GetSession(string domain, string username)
        {
            EapSession value;
            string key = Key(domain, username);
            using (Locker.ReadLock(readWriteLock))
            {
                this.sessions.TryGetValue(key, out value);
            }
            // Only the dictionary access is guarded, so the returned session object is used
            // outside the lock.
            return value;
        }

        public override void RemoveSession(string domain, string username)
        {
            string key = Key(domain, username);
            log.DebugFormat("Removing session: {0}", key);
            using (Locker.WriteLock(readWriteLock))
            {
                this.sessions.Remove(key);
            }
        }

        public override void Clear()
        {
            using (Locker.WriteLock(readWriteLock))
            {
                this.sessions.Clear();
            }
        }

        private void SessionCleanup(object state)
        {
            log.DebugFormat("Cleaning up sessions.");
            // The count only sizes the new dictionary, so changes before the lock is taken do not
            // affect which sessions are kept.
            Dictionary<string, EapSession> clean = new Dictionary<string, EapSession>(this.sessions.Count);
            using (Locker.WriteLock(readWriteLock))
            {
                try
                {
                    foreach (var pair in this.sessions)
                    {
                        // With the 20-second lifetime, a session created 25 seconds before the
                        // sweep is dropped and one created 5 seconds before is kept.
                        if (!pair.Value.IsExpired) clean[pair.Key] = pair.Value;
                    }
                    // Swapping in a new dictionary avoids modifying the one being enumerated.
                    this.sessions = clean;
                    return;
                }
                catch (Exception ex)
                {
                    // The exception is logged rather than rethrown, because an unhandled exception
                    // on a timer thread ends the process. If the exception happens before the
                    // swap, the previous dictionary remains.
                    log.Warn("Unexpected exception occurred while cleaning up EAP sessions.", ex);
                }
            }
        }
    }
}
