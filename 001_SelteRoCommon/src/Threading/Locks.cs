using System;
using System.Threading;

namespace SelteRo.Common.Threading
{
    /// <summary>
    /// Holds the write lock of a ReaderWriterLockSlim until disposed.
    /// </summary>
    public sealed class WriteLock : IDisposable
    {
        private readonly ReaderWriterLockSlim locker;

        public WriteLock(ReaderWriterLockSlim locker)
        {
            this.locker = locker;
            locker.EnterWriteLock();
        }

        public void Dispose() => locker.ExitWriteLock();
    }

    /// <summary>
    /// Holds the read lock of a ReaderWriterLockSlim until disposed.
    /// </summary>
    public sealed class ReadLock : IDisposable
    {
        private readonly ReaderWriterLockSlim locker;

        public ReadLock(ReaderWriterLockSlim locker)
        {
            this.locker = locker;
            locker.EnterReadLock();
        }

        public void Dispose() => locker.ExitReadLock();
    }
}
