/*
 * Keeps a set of known process ids, one active CdrInstance and the latest pending selection hint
 * (owner pid plus time). Once Start is called, a ChangeNotifier2 reports pids to RequestSelection,
 * which stores a hint only for pids added by MarkKnown. BuildSnapshot calls the discovery
 * delegate, matches the hint against the discovered instances and hands the current active
 * instance, its last selection time, the match and the list to CandidateSelector.SelectCandidate;
 * it does not change the active instance itself. Activate, Forget and Dispose change it through
 * ApplyActiveCorel, which moves the IsActive flag and raises the changed handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// Tracks the known instances, the active one and the most recent pending selection.
/// </summary>
internal sealed class ActiveItemTracker : IDisposable
{
    /// <summary>
    /// May be null, in which case BuildSnapshot passes a null list and never finds a fresh
    /// selection.
    /// </summary>
    private readonly Func<CdrInstance[]> _discoverCorelApps;
    /// <summary>
    /// Used as a concurrent set; the byte value is ignored. Only pids in it are accepted by
    /// SetPending.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _corelPids = new ConcurrentDictionary<int, byte>();
    /// <summary>
    /// Replaced as a whole object through Interlocked, so a reader always sees an id and ticks that
    /// belong together.
    /// </summary>
    private PendingSelection _pendingSelectionHint;
    private ChangeNotifier2 _foregroundPoll;
    private bool _disposed;
    private Action<CdrInstance> _activeChanged;
    private CdrInstance _activeCorel;

    public ActiveItemTracker(Func<CdrInstance[]> discoverCorelApps)
    {
        _discoverCorelApps = discoverCorelApps;
    }

    /// <summary>
    /// Lock-free subscribe: retries CompareExchange until no other thread changed the delegate
    /// between the read and the swap.
    /// </summary>
    public void AddChangedHandler(Action<CdrInstance> handler)
    {
        Action<CdrInstance> initialHandler = _activeChanged;
        Action<CdrInstance> comparandHandler;
        do
        {
            comparandHandler = initialHandler;
            Action<CdrInstance> updatedHandler = (Action<CdrInstance>)Delegate.Combine(comparandHandler, handler);
            initialHandler = System.Threading.Interlocked.CompareExchange(ref _activeChanged, updatedHandler, comparandHandler);
        }
        while (!ReferenceEquals(initialHandler, comparandHandler));
    }

    public void RemoveChangedHandler(Action<CdrInstance> handler)
    {
        Action<CdrInstance> initialHandler = _activeChanged;
        Action<CdrInstance> comparandHandler;
        do
        {
            comparandHandler = initialHandler;
            Action<CdrInstance> updatedHandler = (Action<CdrInstance>)Delegate.Remove(comparandHandler, handler);
            initialHandler = System.Threading.Interlocked.CompareExchange(ref _activeChanged, updatedHandler, comparandHandler);
        }
        while (!ReferenceEquals(initialHandler, comparandHandler));
    }

    public CdrInstance GetActive()
    {
        return _activeCorel;
    }

    internal void MarkKnown(int pid)
    {
        _corelPids[pid] = 0;
    }

    /// <summary>
    /// Besides dropping the pid, clears the active instance if it has this pid (raising the
    /// handlers with null) and drops a hint that points to it.
    /// </summary>
    internal void Forget(int pid)
    {
        byte ignored;
        _corelPids.TryRemove(pid, out ignored);

        if (_activeCorel != null && _activeCorel.Pid == pid)
        {
            ApplyActiveCorel(null);
        }

        if (_pendingSelectionHint != null && _pendingSelectionHint.id == pid)
        {
            Interlocked.Exchange(ref _pendingSelectionHint, null);
        }
    }

    internal void Activate(CdrInstance app)
    {
        ApplyActiveCorel(app);
    }

    internal void RequestSelection(int ownerPid)
    {
        SetPending(ownerPid, DateTime.Now);
    }

    /// <summary>
    /// Ignored after disposal, for pids of zero or less, and for pids not yet passed to MarkKnown.
    /// The time is stored as ticks.
    /// </summary>
    internal void SetPending(int ownerPid, DateTime selectionChangedAt)
    {
        if (_disposed || ownerPid <= 0)
        {
            return;
        }

        if (!_corelPids.ContainsKey(ownerPid))
        {
            return;
        }

        Interlocked.Exchange(
            ref _pendingSelectionHint,
            new PendingSelection(ownerPid, selectionChangedAt.Ticks));
    }

    public CdrInstance BuildSnapshot()
    {
        CdrInstance[] apps = _discoverCorelApps == null ? null : _discoverCorelApps();
        PendingSelection pendingSelectionHint = Volatile.Read(ref _pendingSelectionHint);
        CdrInstance freshSelectedCorel = null;
        DateTime? freshSelectedAt = null;

        if (pendingSelectionHint != null && apps != null)
        {
            for (int index = 0; index < apps.Length; index++)
            {
                // The first instance with a matching Pid wins; with no match the hint is ignored
                // for this snapshot.
                if (apps[index].Pid == pendingSelectionHint.id)
                {
                    freshSelectedCorel = apps[index];
                    freshSelectedAt = new DateTime(pendingSelectionHint.ticks);
                    break;
                }
            }
        }

        CdrInstance existingActive = _activeCorel;
        DateTime? lastSelectionChangedAt = null;
        if (_activeCorel != null)
        {
            lastSelectionChangedAt = _activeCorel.LastSelectionChangedAt;
        }

        return CandidateSelector.SelectCandidate(
            existingActive,
            lastSelectionChangedAt,
            freshSelectedCorel,
            freshSelectedAt,
            apps);
    }

    public void Start()
    {
        if (_disposed)
        {
            return;
        }

        // Start must run on the application dispatcher thread; from another thread it re-enters
        // there synchronously and returns. With no Application it runs on the caller's thread.
        Application application = Application.Current;
        Dispatcher currentDispatcher = application == null ? null : application.Dispatcher;
        if (currentDispatcher != null && !currentDispatcher.CheckAccess())
        {
            currentDispatcher.Invoke(new Action(Start));
            return;
        }

        // A second call does nothing, so there is at most one poller.
        if (_foregroundPoll != null)
        {
            return;
        }

        _foregroundPoll = new ChangeNotifier2();
        _foregroundPoll.AddChangedHandler(new Action<int>(RequestSelection));
        _foregroundPoll.Start();
    }

    public void Dispose()
    {
        // Set first so that SetPending ignores hints that arrive while the rest is torn down.
        _disposed = true;
        ChangeNotifier2 poll = _foregroundPoll;
        _foregroundPoll = null;

        if (poll != null)
        {
            // A new delegate removes the earlier one because delegate equality compares target and
            // method.
            poll.RemoveChangedHandler(new Action<int>(RequestSelection));
            poll.Dispose();
        }

        _corelPids.Clear();
        Interlocked.Exchange(ref _pendingSelectionHint, null);
        // Raises the changed handlers with null if an instance was active.
        ApplyActiveCorel(null);
    }

    /// <summary>
    /// Passing the current instance again does nothing and raises no event. An exception from a
    /// handler is caught here, and handlers after it in the list are not called.
    /// </summary>
    private void ApplyActiveCorel(CdrInstance app)
    {
        CdrInstance previous = _activeCorel;

        if (previous == app)
        {
            return;
        }

        if (previous != null)
        {
            previous.IsActive = false;
        }

        _activeCorel = app;

        if (app != null)
        {
            app.IsActive = true;
        }

        try
        {
            _activeChanged?.Invoke(app);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Immutable pair of owner pid and selection time in ticks.
    /// </summary>
    private sealed class PendingSelection
    {
        public readonly int id;

        public readonly long ticks;

        public PendingSelection(int id, long ticks)
        {
            this.id = id;
            this.ticks = ticks;
        }
    }
}
