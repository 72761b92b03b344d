/*
 * A WPF wait window sized and centred over a host window, or over the work area when there is no
 * host. It is shown at full opacity and fades out when hidden. Callers set the host handle and the
 * desired visibility, then call PrepareForDisplay to hook window messages and reposition before
 * showing it. The hook watches show notifications and queues a single background pass that forces
 * the window back to the desired state, while SuppressEcho mutes the messages that pass causes. A
 * version counter shared by the show and hide animations lets a newer request cancel an older
 * hide's completion.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SilverInvokeCppLib.SilverLog;

namespace LordaFen.Views;

/// <summary>
/// 后台转换等耗时操作期间显示的等待窗。
/// </summary>
public partial class WaitWindow : Window
{
    /// <summary>
    /// The Win32 WM_SHOWWINDOW message; WndProc ignores every other message.
    /// </summary>
    private const int WmShowWindow = 0x0018;

    /// <summary>
    /// PlayShowAnimation/PlayHideAnimation 各递增一次。
    /// 隐藏动画完成时与之比较，过期的完成回调被忽略。
    /// </summary>
    private int _animationRequestVersion;

    /// <summary>宿主窗口句柄，未设置时为 <see cref="IntPtr.Zero"/>。</summary>
    private IntPtr _hostHandle = IntPtr.Zero;

    /// <summary>调用方期望的显示状态。</summary>
    private bool _desiredVisible;

    /// <summary>消息钩子只挂一次。</summary>
    private bool _isMessageHookInstalled;

    /// <summary>已排队等待一次可见状态校正。</summary>
    private bool _isReconcilePending;

    /// <summary>
    /// 记录宿主窗口句柄，UpdatePosition 以其边界定位。
    /// </summary>
    public void SetHostHandle(IntPtr hostHandle)
    {
        _hostHandle = hostHandle;
    }

    /// <summary>当前暂存的本地宿主句柄。</summary>
    public IntPtr HostHandle => _hostHandle;

    /// <summary>
    /// 记录「等待窗是否应该可见」。
    /// </summary>
    public void SetDesiredVisible(bool desired)
    {
        _desiredVisible = desired;
    }

    /// <summary>底层 HWND 是否已可见。</summary>
    public bool IsNativeVisible()
    {
        return HostWindowBridge.IsWindowVisible(new WindowInteropHelper(this).Handle);
    }

    /// <summary>为真时忽略窗口自身 Show/Hide 引起的显示消息。</summary>
    public bool SuppressEcho { get; set; }

    // ---------------------------------------------------------------
    // 构造与初始化
    // ---------------------------------------------------------------

    public WaitWindow()
    {
        InitializeComponent();
        // Manual placement makes the Left and Top values set by UpdatePosition take effect,
        // instead of a startup location.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Starts transparent, so the window stays invisible until PlayShowAnimation sets Opacity
        // to 1.
        Opacity = 0;
    }

    // 等待窗的首选宽高 (DIP)，UpdatePosition 按参考区域收敛。
    private const double _minWidthDip = 520;
    /// <summary>
    /// The 360 and 220 lower bounds in UpdatePosition are literals, not constants.
    /// </summary>
    private const double _minHeightDip = 360;

    // 相对参考窗口上移的 DIP 偏移 (不是屏幕物理像素)。
    private const double _upwardOffsetDip = 40;

    /// <summary>
    /// 切换等待窗的文案。
    /// </summary>
    public void SetMessage(string message)
    {
        // Null, empty or whitespace-only text falls back to the default label.
        MessageBlock.Text = string.IsNullOrWhiteSpace(message) ? "正在转换" : message;
    }

    /// <summary>
    /// 切换副文案。
    /// </summary>
    public void SetTip(string tip)
    {
        // Clearing first makes each call replace the tip; a null tip leaves only the "Tip: "
        // prefix.
        TipBlock.Inlines.Clear();
        TipBlock.Inlines.Add(new Run("Tip: "));
        TipBlock.Inlines.Add(new Run(tip ?? string.Empty));
    }

    /// <summary>
    /// 显示前挂上消息钩子、刷新布局并重新定位。
    /// </summary>
    public void PrepareForDisplay()
    {
        // The hook goes in before the window is shown, so its first show notification is seen.
        InstallMessageHook();
        UpdateLayout();
        UpdatePosition();
    }

    private void InstallMessageHook()
    {
        if (_isMessageHookInstalled)
        {
            return;
        }

        // EnsureHandle creates the HWND if needed, so the hook can be attached before the first
        // Show. If no source is found, the flag stays false and a later call tries again.
        HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle());
        if (source == null)
        {
            return;
        }

        source.AddHook(WndProc);
        _isMessageHookInstalled = true;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmShowWindow)
        {
            return IntPtr.Zero;
        }

        // True during ReconcileVisibility, so that pass's own Hide and Show do not queue another
        // pass.
        if (SuppressEcho)
        {
            return IntPtr.Zero;
        }

        // wParam 为 0 表示窗口正在被隐藏。
        if (wParam == IntPtr.Zero)
        {
            // Only show notifications lead to a reconcile.
            return IntPtr.Zero;
        }

        try
        {
            // Logging errors are swallowed so they cannot break message handling; the same pattern
            // repeats below.
            SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(
                SilverLogLevel.Debug,
                $"[ShowWindow] IsVisible={IsVisible}, Desired={_desiredVisible}, Native={IsNativeVisible()}",
                "WaitWindow.UpdatePosition",
                128);
        }
        catch
        {
        }

        // Several show notifications that arrive before the dispatcher runs collapse into a single
        // pass.
        if (_isReconcilePending)
        {
            return IntPtr.Zero;
        }

        _isReconcilePending = true;
        // Deferred at Background priority, so the pass runs after the current message. handled
        // stays false, so default processing continues.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ReconcileVisibility));
        return IntPtr.Zero;
    }

    private void ReconcileVisibility()
    {
        // Cleared first, so a notification arriving during or after this pass can queue a new one.
        _isReconcilePending = false;
        bool nativeBefore = IsNativeVisible();
        SuppressEcho = true;
        try
        {
            if (_desiredVisible)
            {
                // When the window should be visible, Hide then Show re-shows it. Otherwise it is
                // hidden through WPF and HostWindowBridge.HideNativeWindow is also called.
                Hide();
                Show();
            }
            else
            {
                Hide();
                HostWindowBridge.HideNativeWindow(this);
            }
        }
        finally
        {
            // The finally block lifts suppression even if Show or Hide throws.
            SuppressEcho = false;
        }

        try
        {
            SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(
                SilverLogLevel.Debug,
                $"[ShowWindow] 校正 Desired={_desiredVisible}, NativeBefore={nativeBefore}, NativeAfter={IsNativeVisible()}",
                "WaitWindow.UpdatePosition",
                175);
        }
        catch
        {
        }
    }

    /// <summary>
    /// 以宿主窗口 (取不到时以工作区) 为参考居中并上移定位。
    /// </summary>
    public void UpdatePosition()
    {
        try
        {
            IntPtr hostHandle = _hostHandle;
            // The host path runs only with a non-zero handle and a successful GetWindowRect;
            // otherwise placement falls back to the work area.
            if (hostHandle != IntPtr.Zero && HostWindowBridge.GetWindowRect(hostHandle, out HostWindowBridge.HostBounds bounds))
            {
                DpiHelper.DpiScale dpi = DpiHelper.GetDpiScale(this);
                // A scale near zero is treated as 1, which avoids dividing by zero.
                double scaleX = Math.Abs(dpi.ScaleX) < 0.001 ? 1 : dpi.ScaleX;
                double scaleY = Math.Abs(dpi.ScaleY) < 0.001 ? 1 : dpi.ScaleY;

                // Host bounds are divided by the scale to get DIPs; for example, 1920 px at scale
                // 1.5 becomes 1280 DIP.
                double hostLeft = bounds.Left / scaleX;
                double hostTop = bounds.Top / scaleY;
                double hostWidth = (bounds.Right - bounds.Left) / scaleX;
                double hostHeight = (bounds.Bottom - bounds.Top) / scaleY;

                // The width ends up as the host width capped at 520 DIP: a 1280 host gives 520, a
                // 400 host gives 400.
                double hostFitWidth = Math.Min(hostWidth, _minWidthDip);
                hostFitWidth = Math.Max(hostFitWidth, Math.Min(hostWidth, 360));

                // The height is capped the same way at 360 DIP: an 800 host gives 360, a 300 host
                // gives 300.
                double hostFitHeight = Math.Min(hostHeight, _minHeightDip);
                hostFitHeight = Math.Max(hostFitHeight, Math.Min(hostHeight, 220));

                Width = hostFitWidth;
                Height = hostFitHeight;
                // Centred horizontally, and centred vertically then raised 40 DIP. For example,
                // host top 100, height 800 and fit 360 give 100 + 220 - 40 = 280.
                Left = hostLeft + (hostWidth - hostFitWidth) / 2;
                Top = hostTop + (hostHeight - hostFitHeight) / 2 + -_upwardOffsetDip;

                try
                {
                    SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(
                        SilverLogLevel.Debug,
                        $"[Position] 宿主定位 Left={Left:F2}, Top={Top:F2}, " +
                        $"W={Width:F2}, H={Height:F2}, OffsetY=-{_upwardOffsetDip:F0}DIP",
                        "WaitWindow.UpdatePosition",
                        223);
                }
                catch
                {
                }
                // Returning here skips the work-area fallback.
                return;
            }
        }
        catch (Exception ex)
        {
            // Any failure in the host path is logged as a warning, and placement continues with
            // the work area.
            try
            {
                SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(
                    SilverLogLevel.warn,
                    "[Position] 宿主定位失败: " + ex.Message,
                    "WaitWindow.UpdatePosition",
                    233);
            }
            catch
            {
            }
        }

        // WorkArea is already in DIPs, so no scaling is applied; sizing and offset follow the host
        // path.
        Rect wa = SystemParameters.WorkArea;

        double width = Math.Min(wa.Width, _minWidthDip);
        width = Math.Max(width, Math.Min(wa.Width, 360));

        double height = Math.Min(wa.Height, _minHeightDip);
        height = Math.Max(height, Math.Min(wa.Height, 220));

        Width = width;
        Height = height;
        Left = wa.Left + (wa.Width - width) / 2;
        Top = wa.Top + (wa.Height - height) / 2 + -_upwardOffsetDip;

        try
        {
            SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(
                SilverLogLevel.Info,
                $"[T10][Position] 最终定位 Left={Left:F2}, Top={Top:F2}, " +
                $"W={Width:F2}, H={Height:F2}, OffsetY=-{_upwardOffsetDip:F0}DIP",
                "WaitWindow.UpdatePosition",
                254);
        }
        catch
        {
        }
    }

    // ---------------------------------------------------------------
    // 动画 (仅供主线程调用)
    // ---------------------------------------------------------------

    public void PlayShowAnimation()
    {
        // Bumping the version makes any pending hide completion stale, so a hide that finishes
        // after this show neither hides the window nor runs its callback.
        _animationRequestVersion++;
        StopAnimation();
        // The show takes effect at once, with no fade.
        Opacity = 1;
    }

    public void PlayHideAnimation(Action completed)
    {
        // This ticket is compared against the counter when the fade completes.
        int requestId = ++_animationRequestVersion;

        // Clears any running opacity animation before the new fade starts.
        StopAnimation();

        // A 180 ms ease-in fade from the current opacity to 0.
        DoubleAnimation animation = new()
        {
            From = Opacity,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };

        animation.Completed += (_, _) =>
        {
            // Repeated Completed registrations still carry their own ticket.
            if (requestId != _animationRequestVersion)
            {
                return;
            }
            // completed runs only after a Hide on the current ticket; a superseded hide never
            // calls it.
            Hide();
            completed();
        };

        BeginAnimation(OpacityProperty, animation);
    }

    private void StopAnimation()
    {
        // A null animation removes the running animation on Opacity.
        BeginAnimation(OpacityProperty, null);
    }
}
