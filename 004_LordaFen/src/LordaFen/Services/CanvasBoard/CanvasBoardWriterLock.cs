using System;
using System.Threading;
using LordaFen.Common;
using SilverUtil.Logging;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// Cross-process mutual exclusion over one board's on-disk write path: one named mutex
    /// per board id.
    ///
    /// <para>The mutex name carries no <c>Global\</c> / <c>Local\</c> prefix, so it lives in
    /// the current session's namespace.</para>
    ///
    /// <para>An abandoned mutex (the previous holder exited without releasing) is logged and
    /// treated as acquired.</para>
    /// </summary>
    public static class CanvasBoardWriterLock
    {
        /// <summary>The exact mutex name for a board.</summary>
        public static string Name(string boardId) => "CanvasBoardWrite-" + boardId;

        /// <summary>Non-blocking acquisition (0ms wait): returns the owned handle on
        /// success — the caller must call <see cref="Release"/> in a <c>finally</c> — or
        /// <c>null</c> if someone else currently holds it or if acquisition itself faults
        /// (logged here, not thrown).</summary>
        public static Mutex TryAcquire(string boardId)
        {
            if (string.IsNullOrEmpty(boardId)) return null;
            Mutex m = null;
            try
            {
                // Created unowned; ownership comes only from the zero-wait WaitOne, so this never
                // blocks.
                m = new Mutex(false, Name(boardId));
                bool acquired;
                try
                {
                    // A mutex belongs to the thread that took it; Release must run on that same
                    // thread, or ReleaseMutex throws and the lock stays held.
                    acquired = m.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // Prior holder exited without releasing; ownership is still granted.
                    LocalLogger.Warn("CanvasBoardStore", "AbandonedMutexException, proceeding (prior holder crashed): " + boardId);
                    acquired = true;
                }
                if (!acquired)
                {
                    // Close the handle on failure so a losing process keeps nothing open.
                    m.Dispose();
                    return null;
                }
                return m;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CanvasBoardStore", "CanvasBoardWriterLock.TryAcquire: " + boardId + " — " + ex.Message);
                if (m != null) m.Dispose();
                return null;
            }
        }

        /// <summary>Null-tolerant; a failing <see cref="Mutex.ReleaseMutex"/> or dispose is
        /// swallowed rather than thrown to the caller.</summary>
        public static void Release(Mutex m)
        {
            if (m == null) return;
            try { m.ReleaseMutex(); } catch { }
            try { m.Dispose(); } catch { }
        }

        /// <summary>Acquires without waiting and releases immediately, reporting whether the
        /// lock could not be taken. A faulting acquisition also reports <c>true</c>.</summary>
        public static bool IsHeldByAnotherInstance(string boardId)
        {
            Mutex m = TryAcquire(boardId);
            // Mutexes are re-entrant: on the thread already holding the lock this reports false.
            // The answer can change as soon as it returns.
            if (m == null) return true;
            Release(m);
            return false;
        }
    }
}
