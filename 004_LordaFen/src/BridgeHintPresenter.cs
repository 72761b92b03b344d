/*
 * Shows and hides one reusable ManualBridgeHintWindow over the host application's window. Both
 * entry points first call ExecuteOnUiThread: off the UI thread they queue themselves on the
 * dispatcher and return, so the real work runs only on the UI thread. Showing makes the host
 * window the owner, shows the window if hidden, places it centred near the bottom of the host
 * bounds, then brings it to the front. Exceptions inside these steps are caught and ignored.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using LordaFen.Common;
using LordaFen.Views;

/// <summary>
/// 展示服务
/// </summary>
internal static class BridgeHintPresenter
{
    /// <summary>
    /// Created on the first ShowHint and afterwards only hidden, never closed, so later calls reuse
    /// it.
    /// </summary>
    private static ManualBridgeHintWindow g_manualBridgeHintWindow;

    #region ManualBridgeHint

    internal static void ShowHint()
    {
        // False means either there is no application or the call was re-queued on the dispatcher;
        // in both cases this invocation stops here.
        if (!ExecuteOnUiThread(ShowHint))
        {
            return;
        }

        try
        {
            nint hostHandle = CdrServiceLocator.GetCurrentHostHandle();
            if (g_manualBridgeHintWindow == null)
            {
                g_manualBridgeHintWindow = new ManualBridgeHintWindow();
            }

            // The owner is set only for a non-zero host handle, and a failure here is ignored so
            // the window is still shown.
            if (hostHandle != IntPtr.Zero)
            {
                try
                {
                    WindowInteropHelper owner = new WindowInteropHelper(g_manualBridgeHintWindow);
                    owner.Owner = hostHandle;
                }
                catch
                {
                }
            }

            if (!g_manualBridgeHintWindow.IsVisible)
            {
                g_manualBridgeHintWindow.Show();
                // Forces layout so ActualWidth and ActualHeight hold real sizes before the
                // positioning step reads them.
                g_manualBridgeHintWindow.UpdateLayout();
            }

            // Positioning and bringing to front run on every call, even when the window was
            // already visible.
            PositionWindowOnCdrEditor(g_manualBridgeHintWindow, hostHandle);
            HostWindowBridge.BringWindowToFrontNoZoom(g_manualBridgeHintWindow, hostHandle);
        }
        catch
        {
        }
    }

    internal static void HideHint()
    {
        if (!ExecuteOnUiThread(HideHint))
        {
            return;
        }

        try
        {
            if (g_manualBridgeHintWindow != null && g_manualBridgeHintWindow.IsVisible)
            {
                g_manualBridgeHintWindow.Hide();
            }
        }
        catch
        {
        }
    }

    private static void PositionWindowOnCdrEditor(Window window, nint hostHandle)
    {
        if (hostHandle == IntPtr.Zero || window == null)
        {
            return;
        }

        if (!HostWindowBridge.GetWindowRect(hostHandle, out HostWindowBridge.HostBounds rect))
        {
            return;
        }

        DpiHelper.DpiScale scale = DpiHelper.GetDpiScale(window);
        // A near-zero scale falls back to 1 so the divisions below cannot blow up.
        double scaleX = Math.Abs(scale.ScaleX) < 0.001 ? 1 : scale.ScaleX;
        double scaleY = Math.Abs(scale.ScaleY) < 0.001 ? 1 : scale.ScaleY;
        // Host bounds are divided by the DPI scale to get WPF units; at scale 1.5 a left edge of
        // 300 becomes 200.
        double rectLeft = rect.Left / scaleX;
        double rectTop = rect.Top / scaleY;
        double rectWidth = (rect.Right - rect.Left) / scaleX;
        double rectHeight = (rect.Bottom - rect.Top) / scaleY;

        // Centres horizontally; for a host 1200 wide at left 0 and a window 400 wide, Left is 0 +
        // (1200 - 400) / 2 = 400.
        window.Left = rectLeft + (rectWidth - window.ActualWidth) / 2;
        // Puts the window's bottom edge 110 units above the host's bottom edge.
        window.Top = rectTop + rectHeight - window.ActualHeight - 110;
    }

    /// <summary>
    /// Returns true only when the caller is already on the UI thread and may continue.
    /// </summary>
    private static bool ExecuteOnUiThread(Action action)
    {
        Application application = Application.Current;
        if (application == null)
        {
            return false;
        }

        if (application.Dispatcher.CheckAccess())
        {
            return true;
        }

        try
        {
            // BeginInvoke is asynchronous, so the action runs later on the UI thread, where this
            // check passes.
            application.Dispatcher.BeginInvoke(action);
        }
        catch
        {
        }

        return false;
    }

    #endregion
}
