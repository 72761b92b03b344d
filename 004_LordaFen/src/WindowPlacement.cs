/*
 * Positions WPF windows over the CorelDRAW main window before they first appear. The entry points
 * set the owner, either the host handle through WindowInteropHelper or a WPF fallback window,
 * switch to manual startup location and hook SourceInitialized. There CenterToCdrMainWindow
 * converts the host rectangle to WPF units and centres the window on it. Without a usable host
 * rectangle, ApplySafeBoundsCentering fits and centres the window in the working area of the
 * host's screen, the cursor's screen or the primary screen.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using LordaFen.Common;
using LordaFen.Utils;
using SilverUtil.Logging;

/// <summary>
/// 窗口相对 CDR 主窗口居中辅助类。
/// </summary>
internal static class WindowPlacement
{
    #region ==================== 公开方法 ====================

    /// <summary>
    /// 首次显示前按 CDR 主窗口居中。
    /// </summary>
    internal static void PlaceWindow(Window window, bool showInTaskbar)
    {
        if (window == null) return;
        // false leaves ShowInTaskbar as it was; only true changes it.
        if (showInTaskbar) window.ShowInTaskbar = true;

        IntPtr hostHwnd = IntPtr.Zero;
        try
        {
            // A failing lookup counts as no host: the handle stays Zero, no owner is set and
            // centring later falls back to screen bounds.
            hostHwnd = CdrServiceLocator.GetCurrentHostHandle();
        }
        catch { }

        if (hostHwnd != IntPtr.Zero)
        {
            try
            {
                var helper = new WindowInteropHelper(window);
                helper.Owner = hostHwnd;
            }
            catch { }
        }

        // Each call to SetupStartupLocation adds another SourceInitialized handler.
        SetupStartupLocation(window, hostHwnd);
    }

    /// <summary>CDR 主窗口句柄不可用时退回到指定父窗口。</summary>
    internal static void PlaceWindowRelativeTo(Window window, Window solutionWindow)
    {
        if (window == null) return;

        IntPtr hostHwnd = IntPtr.Zero;
        try
        {
            hostHwnd = CdrServiceLocator.GetCurrentHostHandle();
        }
        catch { }

        if (hostHwnd != IntPtr.Zero)
        {
            // 正常情况：使用 CDR 主窗口
            try
            {
                var helper = new WindowInteropHelper(window);
                helper.Owner = hostHwnd;
            }
            catch { }
        }
        else if (solutionWindow != null)
        {
            // CDR 可能被最小化/关闭：退回到 Solution 父窗口
            window.Owner = solutionWindow;
        }

        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // SourceInitialized 时计算位置到 Left/Top；显示前位置已设好，窗口直接出现在目标位置
        window.SourceInitialized += (s, e) => CenterToCdrMainWindow(window, hostHwnd);
    }

    private static bool CenterToCdrMainWindow(Window window, IntPtr hostHwnd)
    {
        try
        {
            // The host rectangle needs positive width and height; an empty or inverted one skips
            // to screen-bounds centring.
            if (hostHwnd != IntPtr.Zero && HostWindowBridge.GetWindowRect(hostHwnd, out HostWindowBridge.HostBounds hostRect)
                && hostRect.Right > hostRect.Left && hostRect.Bottom > hostRect.Top)
            {
                // The host bounds are divided by the window's DPI scale to match WPF units, e.g. a
                // 1920x1080 host at (0,0) with scale 1.5 becomes a 1280x720 rect. A scale near 0
                // is treated as 1 to avoid dividing by zero.
                var dpiScale = DpiHelper.GetDpiScale(window);
                double scaleX = Math.Abs(dpiScale.ScaleX) < 0.001 ? 1 : dpiScale.ScaleX;
                double scaleY = Math.Abs(dpiScale.ScaleY) < 0.001 ? 1 : dpiScale.ScaleY;
                Point safePosition = WindowCenterPolicy.Center(
                    new Rect(hostRect.Left / scaleX, hostRect.Top / scaleY,
                            (hostRect.Right - hostRect.Left) / scaleX,
                            (hostRect.Bottom - hostRect.Top) / scaleY),
                    new Size(window.Width, window.Height));
                window.Left = safePosition.X;
                window.Top = safePosition.Y;
                return true;
            }
        }
        catch (Exception ex)
        {
            LocalLogger.Warn("WindowCenterHelper", "GetWindowRect failed in ManualShow: " + ex.Message);
            try
            {
                // The fallback has its own try, so a second failure returns false instead of
                // leaving the SourceInitialized handler with an exception.
                return ApplySafeBoundsCentering(window, hostHwnd);
            }
            catch { return false; }
        }

        return ApplySafeBoundsCentering(window, hostHwnd);
    }

    internal static bool SetupStartupLocation(Window window, IntPtr hostHwnd)
    {
        if (window == null) return false;

        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.SourceInitialized += (s, e) => CenterToCdrMainWindow(window, hostHwnd);
        return true;
    }

    private static bool ApplySafeBoundsCentering(Window window, IntPtr hostHwnd)
    {
        try
        {
            var screen = GetTargetScreen(hostHwnd);
            if (screen == null) return false;

            var dpiScale = DpiHelper.GetDpiScale(window);
            double scaleX = Math.Abs(dpiScale.ScaleX) < 0.001 ? 1 : dpiScale.ScaleX;
            double scaleY = Math.Abs(dpiScale.ScaleY) < 0.001 ? 1 : dpiScale.ScaleY;
            var working = screen.WorkingArea;
            var workingRect = new Rect(
                working.Left / scaleX,
                working.Top / scaleY,
                working.Width / scaleX,
                working.Height / scaleY);
            var idealSize = new Size(window.Width, window.Height);
            FittedWindowSize fittedSize = WindowCenterPolicy.Fit(
                workingRect,
                idealSize,
                new Size(window.MinWidth, window.MinHeight));
            window.MinWidth = fittedSize.MinSize.Width;
            window.MinHeight = fittedSize.MinSize.Height;
            // NaN means auto-sizing in WPF; such a dimension stays NaN and only explicit ones take
            // the fitted value.
            if (!double.IsNaN(window.Width)) window.Width = fittedSize.Size.Width;
            if (!double.IsNaN(window.Height)) window.Height = fittedSize.Size.Height;

            // The half-unit tolerance keeps rounding differences out of the log; only a real
            // shrink is recorded.
            if (fittedSize.Size.Width < idealSize.Width - 0.5
                || fittedSize.Size.Height < idealSize.Height - 0.5)
            {
                LocalLogger.Info("WindowCenterHelper",
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "窗口尺寸已适配工作区: ideal=({0:F0},{1:F0}), final=({2:F0},{3:F0}), workDip=({4:F0},{5:F0}), scale={6:F3}",
                        idealSize.Width, idealSize.Height,
                        fittedSize.Size.Width, fittedSize.Size.Height,
                        workingRect.Width, workingRect.Height, scaleX));
            }

            // Centres on the working area with the fitted size, since this path runs only when
            // host-based centring did not succeed.
            Point safePosition = WindowCenterPolicy.Center(workingRect, fittedSize.Size);
            window.Left = safePosition.X;
            window.Top = safePosition.Y;
            return true;
        }
        catch (Exception ex)
        {
            LocalLogger.Warn("WindowCenterHelper", "ApplySafeBoundsCentering failed: " + ex.Message);
            return false;
        }
    }

    private static Screen GetTargetScreen(IntPtr hostHwnd)
    {
        if (hostHwnd != IntPtr.Zero && HostWindowBridge.GetWindowRect(hostHwnd, out HostWindowBridge.HostBounds hostRect))
        {
            // Width and height are clamped to at least 1, so a zero or inverted host rectangle
            // still gives Screen.FromRectangle a valid rectangle.
            return Screen.FromRectangle(new System.Drawing.Rectangle(
                hostRect.Left,
                hostRect.Top,
                Math.Max(1, hostRect.Right - hostRect.Left),
                Math.Max(1, hostRect.Bottom - hostRect.Top)));
        }

        try
        {
            // Without a host handle or its bounds, the screen under the mouse is used, and the
            // primary screen if reading the cursor throws.
            return Screen.FromPoint(Cursor.Position);
        }
        catch
        {
            return Screen.PrimaryScreen;
        }
    }
    #endregion
}
