using System;
using System.Threading;

namespace DrareriaCdrConvert.Convert
{
    /// <summary>
    /// Lets one conversion run at a time across the processes of this user session (a named
    /// mutex). Dispose on the thread that acquired it.
    /// </summary>
    public sealed class SingleInstanceLock : IDisposable
    {
        private const string MutexName = @"Local\DrareriaCdrConvert.Convert";

        private Mutex mutex;

        private SingleInstanceLock(Mutex mutex)
        {
            this.mutex = mutex;
        }

        /// <summary>Waits up to timeout; false (and a null lock) when another holder keeps it.</summary>
        public static bool TryAcquire(TimeSpan timeout, out SingleInstanceLock instanceLock)
        {
            Mutex mutex = new Mutex(false, MutexName);
            bool acquired;
            try
            {
                acquired = mutex.WaitOne(timeout);
            }
            catch (AbandonedMutexException)
            {
                // The previous holder died while converting; the lock is ours now.
                acquired = true;
            }
            if (!acquired)
            {
                mutex.Dispose();
                instanceLock = null;
                return false;
            }
            instanceLock = new SingleInstanceLock(mutex);
            return true;
        }

        public void Dispose()
        {
            Mutex held = Interlocked.Exchange(ref mutex, null);
            if (held != null)
            {
                held.ReleaseMutex();
                held.Dispose();
            }
        }
    }
}
