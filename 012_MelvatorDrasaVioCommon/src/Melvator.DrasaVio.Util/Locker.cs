using System;
using System.Threading;

namespace Melvator.DrasaVio.Util
{
    /// <summary>
    /// Scoped locks on a ReaderWriterLockSlim. A thread that already holds the lock in a mode that
    /// covers the request takes nothing more; a write lock asked for under a read lock gives the
    /// read lock up for the write and takes it back when the write is released.
    /// </summary>
    public static class Locker
    {
        public static IDisposable ReadLock(ReaderWriterLockSlim rwLock)
        {
            if (rwLock.IsReadLockHeld || rwLock.IsUpgradeableReadLockHeld || rwLock.IsWriteLockHeld)
            {
                return new Releaser(null);
            }
            rwLock.EnterReadLock();
            return new Releaser(rwLock.ExitReadLock);
        }

        public static IDisposable WriteLock(ReaderWriterLockSlim rwLock)
        {
            if (rwLock.IsWriteLockHeld)
            {
                return new Releaser(null);
            }
            if (rwLock.IsReadLockHeld)
            {
                rwLock.ExitReadLock();
                rwLock.EnterWriteLock();
                return new Releaser(() =>
                {
                    rwLock.ExitWriteLock();
                    rwLock.EnterReadLock();
                });
            }
            rwLock.EnterWriteLock();
            return new Releaser(rwLock.ExitWriteLock);
        }

        private sealed class Releaser : IDisposable
        {
            private Action release;

            public Releaser(Action release)
            {
                this.release = release;
            }

            public void Dispose()
            {
                Action r = release;
                release = null;
                if (r != null) r();
            }
        }
    }
}
