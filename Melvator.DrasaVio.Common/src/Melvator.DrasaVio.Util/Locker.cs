using System;
using System.Threading;

namespace Melvator.DrasaVio.Util
{
    /// <summary>
    /// A scoped lock on a ReaderWriterLockSlim, released by Dispose. A thread that already holds
    /// the lock in a mode that covers the request takes nothing more; a write lock asked for under
    /// a read lock gives the read lock up for the write and takes it back when the write is
    /// released.
    /// </summary>
    public sealed class Locker : IDisposable
    {
        private Action release;

        private Locker(Action release)
        {
            this.release = release;
        }

        public static Locker ReadLock(ReaderWriterLockSlim rwLock)
        {
            if (rwLock.IsReadLockHeld || rwLock.IsUpgradeableReadLockHeld || rwLock.IsWriteLockHeld)
            {
                return new Locker(null);
            }
            rwLock.EnterReadLock();
            return new Locker(rwLock.ExitReadLock);
        }

        public static Locker WriteLock(ReaderWriterLockSlim rwLock)
        {
            if (rwLock.IsWriteLockHeld)
            {
                return new Locker(null);
            }
            if (rwLock.IsReadLockHeld)
            {
                rwLock.ExitReadLock();
                rwLock.EnterWriteLock();
                return new Locker(() =>
                {
                    rwLock.ExitWriteLock();
                    rwLock.EnterReadLock();
                });
            }
            rwLock.EnterWriteLock();
            return new Locker(rwLock.ExitWriteLock);
        }

        public void Dispose()
        {
            Action r = release;
            release = null;
            if (r != null) r();
        }
    }
}
