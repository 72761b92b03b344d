/*
 * Process-wide lazy singleton that holds the latest user session snapshot and tells subscribers
 * when it changes. Snapshots are pulled from the bridge's session provider on Start, on the
 * provider's SessionChanged event, or on an explicit refresh. A login-expired event resets the
 * snapshot to Empty. Every update goes through ApplySnapshot, which compares fields under the lock
 * and raises the changed event only on a real difference. Dispose detaches both subscriptions.
 */
using LordaFen;
using LordaFen.Bridge;
using LordaFen.Services;
using System;
using System.Threading.Tasks;

internal sealed class SessionStateMonitor : IDisposable
{
    /// <summary>
    /// Lazy's default mode creates the instance once across threads; the constructor subscribes to
    /// login expiry at that moment, before Start is ever called.
    /// </summary>
    private static readonly Lazy<SessionStateMonitor> _instance =
        new Lazy<SessionStateMonitor>(() => new SessionStateMonitor());

    private readonly object _gate = new object();

    private bool _refreshing;
    private bool _started;

    /// <summary>
    /// The handler list is changed only under _gate; ApplySnapshot copies it into a local before
    /// invoking.
    /// </summary>
    private EventHandler _sessionChanged;

    private UserSessionSnapshot _snapshot = UserSessionSnapshot.Empty;

    private SessionStateMonitor()
    {
        DrareriaSessionEvents.LoginExpiredDetected += OnLoginExpiredDetected;
    }

    public static SessionStateMonitor GetInstance()
    {
        return _instance.Value;
    }

    public void AddChangedHandler(EventHandler handler)
    {
        lock (_gate)
        {
            _sessionChanged += handler;
        }
    }

    public void RemoveChangedHandler(EventHandler handler)
    {
        lock (_gate)
        {
            _sessionChanged -= handler;
        }
    }

    public bool IsAvailable()
    {
        return true;
    }

    public UserSessionSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            return _snapshot;
        }
    }

    public bool IsUserLoggedIn()
    {
        UserSessionSnapshot snapshot = GetSnapshot();
        return snapshot != null && snapshot.IsLoggedIn;
    }

    public void Start()
    {
        // Start runs once; later calls return without subscribing again.
        if (_started)
        {
            return;
        }

        _started = true;

        if (AttachBridge.Services.Session != null)
        {
            AttachBridge.Services.Session.SessionChanged += OnExternalSessionChanged;
        }

        // RefreshSessionAsync contains no await, so it finishes before Start returns; the returned
        // task is not observed.
        RefreshSessionAsync();
    }

    public async Task RefreshSessionAsync()
    {
        // This drops re-entrant calls, e.g. a changed-event subscriber that asks for a refresh
        // while PublishSnapshot is still running.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            PublishSnapshot();
        }
        finally
        {
            _refreshing = false;
        }
    }

    public void ResetSession()
    {
        ApplySnapshot(UserSessionSnapshot.Empty);
    }

    private void OnExternalSessionChanged(object sender, EventArgs e)
    {
        RefreshSessionAsync();
    }

    private void OnLoginExpiredDetected(object sender, EventArgs e)
    {
        ResetSession();
    }

    private void PublishSnapshot()
    {
        ApplySnapshot(CreateSnapshotFromShared());
    }

    private UserSessionSnapshot CreateSnapshotFromShared()
    {
        // With no provider the snapshot becomes Empty, which raises a change only if the current
        // snapshot differs from it.
        IDrareriaSessionProvider provider = AttachBridge.Services.Session;
        if (provider == null)
        {
            return UserSessionSnapshot.Empty;
        }

        return provider.CreateSnapshot();
    }

    /// <summary>
    /// Handlers are invoked after the lock is released; an identical snapshot raises nothing, so
    /// repeated refreshes with unchanged data stay silent.
    /// </summary>
    private void ApplySnapshot(UserSessionSnapshot next)
    {
        bool changed = false;

        lock (_gate)
        {
            if (!SnapshotEquals(_snapshot, next))
            {
                _snapshot = next;
                changed = true;
            }
        }

        if (changed)
        {
            EventHandler handler = _sessionChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Same reference (including both null) counts as equal, one null as different; otherwise every
    /// listed field must match, with strings compared ordinally, so Points changing from 10 to 11
    /// alone counts as a change.
    /// </summary>
    private static bool SnapshotEquals(UserSessionSnapshot a, UserSessionSnapshot b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        if (a == null || b == null)
        {
            return false;
        }

        return a.IsLoggedIn == b.IsLoggedIn
            && string.Equals(a.UserUid, b.UserUid, StringComparison.Ordinal)
            && string.Equals(a.Nickname, b.Nickname, StringComparison.Ordinal)
            && string.Equals(a.Avatar, b.Avatar, StringComparison.Ordinal)
            && string.Equals(a.AvatarBase64, b.AvatarBase64, StringComparison.Ordinal)
            && a.CanCheckIn == b.CanCheckIn
            && string.Equals(a.LastLogin, b.LastLogin, StringComparison.Ordinal)
            && a.Points == b.Points
            && a.TempPoints == b.TempPoints
            && a.Exp == b.Exp
            && a.AccountLevel == b.AccountLevel
            && a.NextLevelExp == b.NextLevelExp
            && a.LoginFlag == b.LoginFlag
            && a.IsNewUser == b.IsNewUser;
    }

    public void Dispose()
    {
        DrareriaSessionEvents.LoginExpiredDetected -= OnLoginExpiredDetected;

        // The provider subscription is removed only if a provider is present when Dispose runs.
        if (AttachBridge.Services.Session != null)
        {
            AttachBridge.Services.Session.SessionChanged -= OnExternalSessionChanged;
        }
    }
}
