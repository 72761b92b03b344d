/*
 * Shows a transient, borderless, non-activating toast over a host window's client area, or over
 * the screen work area when no host is usable, then fades it in, waits and fades it out.
 * ShowMessage sets the text, tone, optional click callback and position, and stamps each show with
 * a version number that the delayed fade-out checks before hiding. Mouse presses on the toast or
 * window run InvokeToastClick, which takes the one-shot callback, bumps the version, hides the
 * toast and then runs the callback. Both public entry points marshal themselves onto the window's
 * dispatcher thread. HostHandle must be set before a show for host-relative placement.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DrareriaShared.UI.Controls;
using SilverInvokeCppLib.SilverLog;

namespace LordaFen.Views
{
    public partial class NotificationWindow : Window
    {
        /// <summary>
        /// One-shot click action for the toast currently shown; it is cleared on click and when the
        /// fade-out completes, so a later press cannot rerun an old action.
        /// </summary>
        private Action _onClick;
        /// <summary>
        /// Incremented by every ShowMessage and every click; a pending fade-out compares this value
        /// with the one it captured and gives up if they differ.
        /// </summary>
        private int _version;
        /// <summary>
        /// Native handle of the window the toast is placed over; IntPtr.Zero sends PositionWindow
        /// straight to the work-area fallback.
        /// </summary>
        private IntPtr _hostHandle = IntPtr.Zero;

        public NotificationWindow()
        {
            InitializeComponent();

            // The toast has no chrome, no taskbar entry and does not take focus when shown;
            // transparency requires WindowStyle.None, which is set before the window is first
            // shown.
            WindowStyle = WindowStyle.None;
            ShowInTaskbar = false;
            ShowActivated = false;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Visibility = Visibility.Hidden;

            toastBorder.IsHitTestVisible = true;
            toastBorder.Focusable = true;
            toastBorder.MouseLeftButtonDown += ForwardMouseDown;
            toastBorder.MouseLeftButtonUp += ForwardMouseUp;
            // Border and window handlers, for both down and up, all route to InvokeToastClick, so
            // one press can reach it several times; the first call consumes _onClick and the later
            // ones return early.
            PreviewMouseLeftButtonDown += ForwardMouseDown;
            PreviewMouseLeftButtonUp += ForwardMouseUp;
        }

        public IntPtr HostHandle
        {
            get { return _hostHandle; }
            set { _hostHandle = value; }
        }

        private void ForwardMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            InvokeToastClick();
        }

        private void ForwardMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            InvokeToastClick();
        }

        private void InvokeToastClick()
        {
            // Re-enters synchronously on the UI thread so the fields and the window are only
            // touched there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(InvokeToastClick));
                return;
            }

            // The callback is copied and cleared before anything else, which makes duplicate calls
            // from the same press return at the null check.
            var onClick = _onClick;
            if (onClick == null)
            {
                return;
            }

            _onClick = null;
            // Bumping the version makes the awaiting ShowMessage return after its delay instead of
            // starting a fade-out on a hidden toast.
            _version++;
            try
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Info, "InvokeToastClick", "Notification", 80);
            }
            catch
            {
            }
            try
            {
                // Passing null removes any running opacity animation before hiding.
                BeginAnimation(UIElement.OpacityProperty, null);
            }
            catch
            {
            }
            try
            {
                Hide();
            }
            catch
            {
            }
            try
            {
                // The callback runs last, after the toast is hidden; any exception it throws is
                // swallowed.
                onClick();
            }
            catch
            {
            }
        }

        public async void ShowMessage(string message, ToastKind kind, int durationMs = 2000)
        {
            // Forwards with no callback and no hint, so this toast is not clickable.
            ShowMessage(message, kind, durationMs, null, null);
        }

        public async void ShowMessage(string message, ToastKind kind, int durationMs, Action onClick, string hintText)
        {
            // Blank or whitespace messages are ignored and leave any toast already shown
            // untouched.
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            var dispatcher = Dispatcher;
            if (!dispatcher.CheckAccess())
            {
                // From another thread the call is skipped once dispatcher shutdown has begun;
                // otherwise it is replayed on the UI thread, and OperationCanceledException from
                // Invoke is ignored.
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    return;
                }

                try
                {
                    dispatcher.Invoke(new Action(() => ShowMessage(message, kind, durationMs, onClick, hintText)));
                }
                catch (OperationCanceledException)
                {
                }
                return;
            }

            // Example: a first toast captures 1; a second message during its delay sets 2, so when
            // the first delay ends 1 != 2 and it returns, leaving the second toast to its own
            // timer.
            int version = ++_version;
            _onClick = onClick;
            try
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Info, "ShowMessageAsync: kind=" + kind + ", clickable=" + (onClick != null) + ", hint=" + message, "Notification", 146);
            }
            catch
            {
            }
            messageText.Text = message;
            ToastTone.Apply(toastBorder, kind);
            ToastTone.ApplyText(messageText, kind);
            ToastTone.ApplyText(actionText, kind);

            if (onClick != null)
            {
                // A clickable toast shows the hint line, using a default text when hintText is
                // blank, and a hand cursor.
                actionText.Text = string.IsNullOrWhiteSpace(hintText) ? "点击查看" : hintText;
                actionText.Visibility = Visibility.Visible;
                toastBorder.Cursor = Cursors.Hand;
            }
            else
            {
                actionText.Text = string.Empty;
                actionText.Visibility = Visibility.Collapsed;
                toastBorder.Cursor = Cursors.Arrow;
            }

            // The first placement uses the width measured before Show; opacity 0 keeps the window
            // invisible until the fade-in starts.
            var initialWidth = GetDesiredToastWidth();
            PositionWindow(initialWidth);
            Opacity = 0;
            try
            {
                Show();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                try
                {
                    SilverLog.WriteSystemLog(SilverLogLevel.Error, "ShowMessageAsync: Show threw, Message='" + ex.Message + "', Code=" + ex.HResult, "Notification", 182);
                }
                catch
                {
                }
                // If Show throws a Win32Exception, the toast is abandoned after logging.
                return;
            }
            UpdateLayout();

            // After layout the width is measured again and the larger value is used to re-centre,
            // e.g. 280 before and 320 after gives 320.
            var finalWidth = Math.Max(initialWidth, GetDesiredToastWidth());
            PositionWindow(finalWidth);
            HostWindowBridge.LayerWindow(this);

            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(UIElement.OpacityProperty, fadeIn);

            await Task.Delay(durationMs);
            // A newer show or a click since this show changed the version, so this toast's
            // fade-out is skipped.
            if (version != _version)
            {
                return;
            }

            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            // When the fade-out finishes, the callback is dropped and the window is hidden.
            fadeOut.Completed += delegate
            {
                _onClick = null;
                Hide();
            };

            BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        private double GetDesiredToastWidth()
        {
            try
            {
                // Measuring with infinite space yields the border's natural width; ActualWidth and
                // then 300 are used when that is NaN or not positive, and 300 is used if measuring
                // throws.
                toastBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double width = toastBorder.DesiredSize.Width;
                if (double.IsNaN(width) || width <= 0)
                {
                    width = toastBorder.ActualWidth;
                }
                if (double.IsNaN(width) || width <= 0)
                {
                    width = 300;
                }
                return width;
            }
            catch
            {
                return 300;
            }
        }

        private void PositionWindow(double width)
        {
            try
            {
                IntPtr host = HostHandle;
                HostWindowBridge.HostBounds hostRect;
                // Host-relative placement needs both a non-zero handle and a client rectangle;
                // otherwise, or on any exception, the work-area fallback below runs.
                if (host != IntPtr.Zero && HostWindowBridge.GetClientScreenRect(host, out hostRect))
                {
                    var dpi = DpiHelper.GetDpiScale(this);
                    // A DPI scale near zero is treated as 1 so the divisions below cannot blow up.
                    double dpiX = Math.Abs(dpi.ScaleX) < 0.001 ? 1.0 : dpi.ScaleX;
                    double dpiY = Math.Abs(dpi.ScaleY) < 0.001 ? 1.0 : dpi.ScaleY;
                    double clientLeft = hostRect.Left / dpiX;
                    double clientTop = hostRect.Top / dpiY;
                    double clientWidth = (hostRect.Right - hostRect.Left) / dpiX;
                    double clientHeight = (hostRect.Bottom - hostRect.Top) / dpiY;
                    // Example at scale 1.5 with a 1920x1080 client at (0,0): the client is
                    // 1280x720 DIP, so a 320-wide toast gets left (1280-320)/2 = 480 and top 57.6
                    // (8% of 720, clamped to 20..120) + 140 = 197.6.
                    double left = clientLeft + Math.Max(0, (clientWidth - width) / 2.0);
                    double top = clientTop + Math.Max(20, Math.Min(120, clientHeight * 0.08)) + 140.0;
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = left;
                    Top = top;
                    try
                    {
                        SilverLog.WriteSystemLog(SilverLogLevel.Info, string.Format("Toast client rect LTRB=({0},{1},{2},{3}), dpiX={4}, dpiY={5}, X={6}, Y={7}, width={8}", (object)hostRect.Left, (object)hostRect.Top, (object)hostRect.Right, (object)hostRect.Bottom, (object)dpiX, (object)dpiY, (object)Left, (object)Top, (object)width), "Notification", 285);
                    }
                    catch
                    {
                    }
                    // Returning here skips the fallback placement.
                    return;
                }
            }
            catch
            {
            }

            // 回退: 以屏幕工作区水平居中
            var work = SystemParameters.WorkArea;
            // The fallback centres horizontally in the work area and sets the top 220 DIP below
            // the work area's top.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = work.Left + Math.Max(0, (work.Width - width) / 2.0);
            Top = work.Top + 80 + 140.0;
            try
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Info, string.Format("Toast fallback: X={0}, Y={1}, width={2}", (object)Left, (object)Top, (object)width), "Notification", 303);
            }
            catch
            {
            }
        }
    }
}
