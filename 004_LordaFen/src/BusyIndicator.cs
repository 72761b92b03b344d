using System;
using System.Windows.Interop;
using LordaFen;
using LordaFen.Views;

/// <summary>
/// The one wait window of the toolbox: shown over the host while a long job runs. Scopes nest, so
/// the window stays up until the outermost scope ends.
/// </summary>
internal static class BusyIndicator
{
    private static WaitWindow _window;
    private static int _scopeDepth;

    public static void Initialize()
    {
        if (_window == null)
        {
            _window = new WaitWindow();
        }
    }

    public static void Shutdown()
    {
        _scopeDepth = 0;
        _window?.Close();
        _window = null;
    }

    public static void Show(string message) => Show(AttachBridge.HostWindowHandle, message);

    /// <summary>Shows and hides run on the window's own thread, whichever thread calls them.</summary>
    public static void Show(IntPtr ownerHandle, string message)
    {
        Initialize();
        if (!_window.Dispatcher.CheckAccess())
        {
            _window.Dispatcher.BeginInvoke(new Action(() => Show(ownerHandle, message)));
            return;
        }
        _window.SetHostHandle(ownerHandle);
        if (ownerHandle != IntPtr.Zero)
        {
            new WindowInteropHelper(_window).Owner = ownerHandle;
        }
        _window.SetMessage(message);
        _window.SetDesiredVisible(true);
        _window.PrepareForDisplay();
        _window.SuppressEcho = true;
        try
        {
            _window.Show();
        }
        finally
        {
            _window.SuppressEcho = false;
        }
        _window.PlayShowAnimation();
    }

    public static void Hide()
    {
        if (_window == null)
        {
            return;
        }
        if (!_window.Dispatcher.CheckAccess())
        {
            _window.Dispatcher.BeginInvoke(new Action(Hide));
            return;
        }
        _window.SetDesiredVisible(false);
        _window.PlayHideAnimation(() => { });
    }

    public static void EnterScope(string message)
    {
        if (_scopeDepth++ == 0)
        {
            Show(message);
        }
    }

    public static void ExitScope()
    {
        if (_scopeDepth > 0 && --_scopeDepth == 0)
        {
            Hide();
        }
    }
}
