using System;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// Moves the toolbox along with the host window: when the host moves, the toolbox moves by the
/// same distance.
/// </summary>
internal sealed class HostWindowFollowService : IDisposable
{
    private readonly Window _toolbox;
    private readonly IntPtr _hostHandle;
    private readonly DispatcherTimer _timer;
    private HostWindowBridge.HostBounds _lastHost;
    private bool _hasLastHost;

    public HostWindowFollowService(Window toolbox, IntPtr hostHandle)
    {
        _toolbox = toolbox;
        _hostHandle = hostHandle;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, OnTick, toolbox.Dispatcher);
        if (hostHandle != IntPtr.Zero)
        {
            _timer.Start();
        }
    }

    private void OnTick(object sender, EventArgs e)
    {
        if (!HostWindowBridge.GetWindowRect(_hostHandle, out HostWindowBridge.HostBounds host))
        {
            return;
        }
        if (_hasLastHost && _toolbox.IsVisible && (host.Left != _lastHost.Left || host.Top != _lastHost.Top))
        {
            DpiHelper.DpiScale dpi = DpiHelper.GetDpiScale(_toolbox);
            double scaleX = Math.Abs(dpi.ScaleX) < 0.001 ? 1 : dpi.ScaleX;
            double scaleY = Math.Abs(dpi.ScaleY) < 0.001 ? 1 : dpi.ScaleY;
            _toolbox.Left += (host.Left - _lastHost.Left) / scaleX;
            _toolbox.Top += (host.Top - _lastHost.Top) / scaleY;
        }
        _lastHost = host;
        _hasLastHost = true;
    }

    public void Dispose()
    {
        _timer.Stop();
    }
}
