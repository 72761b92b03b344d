using System;
using System.Windows;
using LordaFen;

/// <summary>
/// Collapses the toolbox when it loses focus, unless it is pinned or a job holds a busy scope.
/// The pin is kept in the shell's state store.
/// </summary>
public sealed class ToolboxAutoCollapseService : IDisposable
{
    private readonly Window _toolbox;
    private int _busyCount;
    private bool _isPinned;

    public ToolboxAutoCollapseService(Window toolbox)
    {
        _toolbox = toolbox;
        _isPinned = AttachBridge.Services?.State?.IsToolboxPinned ?? false;
        _toolbox.Deactivated += OnToolboxDeactivated;
    }

    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            _isPinned = value;
            var state = AttachBridge.Services?.State;
            if (state != null)
            {
                state.IsToolboxPinned = value;
            }
        }
    }

    /// <summary>Hides the toolbox (the visual state machine turns it Collapsed) unless a job is busy.</summary>
    public void RequestCollapse()
    {
        if (_busyCount > 0)
        {
            return;
        }
        _toolbox.Hide();
    }

    /// <summary>While the returned scope is open, the toolbox does not collapse.</summary>
    public IDisposable BusyScope()
    {
        _busyCount++;
        return new BusyRelease(this);
    }

    public void Dispose()
    {
        _toolbox.Deactivated -= OnToolboxDeactivated;
    }

    private void OnToolboxDeactivated(object sender, EventArgs e)
    {
        if (!_isPinned)
        {
            RequestCollapse();
        }
    }

    private sealed class BusyRelease : IDisposable
    {
        private ToolboxAutoCollapseService _owner;

        public BusyRelease(ToolboxAutoCollapseService owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            if (_owner != null && _owner._busyCount > 0)
            {
                _owner._busyCount--;
            }
            _owner = null;
        }
    }
}
