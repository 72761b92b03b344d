/*
 * Recharge dialog that closes on its close button or on Escape, drags from its title bar, and
 * positions itself once it has loaded. PositionRelativeToOwner attaches the host window as owner
 * and centres the dialog over the host's bounds. A missing handle, an unreadable rectangle or any
 * exception falls back to centring in the screen work area. Both paths size the window with
 * ResolvePositiveSize.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using LordaFen.Common;

namespace LordaFen.Views
{
    /// <summary>
    /// 充值窗口
    /// </summary>
    public partial class RechargeDialogWindow : Window
    {
        public RechargeDialogWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            PositionRelativeToOwner();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks and non-left presses are ignored; DragMove would throw if the left
            // button were not down.
            if (e.ClickCount != 1 || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            try
            {
                DragMove();
            }
            catch
            {
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        private void PositionRelativeToOwner()
        {
            try
            {
                IntPtr ownerHandle = CdrServiceLocator.GetCurrentHostHandle();
                if (ownerHandle != IntPtr.Zero)
                {
                    WindowInteropHelper helper = new WindowInteropHelper(this);
                    if (helper.Owner == IntPtr.Zero)
                    {
                        helper.Owner = ownerHandle;
                    }
                    // UpdateLayout forces a layout pass so ActualWidth and ActualHeight are
                    // current before centring.
                    UpdateLayout();
                    if (HostWindowBridge.GetWindowRect(ownerHandle, out HostWindowBridge.HostBounds ownerRect))
                    {
                        DpiHelper.DpiScale scale = DpiHelper.GetDpiScale(this);
                        // A scale near zero is treated as 1 to avoid dividing by zero.
                        double unitX = Math.Abs(scale.ScaleX) < 0.001 ? 1.0 : scale.ScaleX;
                        double unitY = Math.Abs(scale.ScaleY) < 0.001 ? 1.0 : scale.ScaleY;
                        double width = ResolvePositiveSize(ActualWidth, Width, 980d);
                        double height = ResolvePositiveSize(ActualHeight, Height, 640d);
                        // Dividing the host rectangle by the scale puts it in the window's own
                        // units. For example, a host spanning 0 to 1920 at scale 1.5 is 1280 wide,
                        // so a 980-wide window gets Left = 0 + (1280 - 980) / 2 = 150.
                        double ownerLeft = ownerRect.Left / unitX;
                        double ownerTop = ownerRect.Top / unitY;
                        double ownerWidth = (ownerRect.Right - ownerRect.Left) / unitX;
                        double ownerHeight = (ownerRect.Bottom - ownerRect.Top) / unitY;
                        // Math.Max(0, ...) keeps a window larger than the host aligned with the
                        // host's left and top edges instead of starting above or left of them.
                        Left = ownerLeft + Math.Max(0, (ownerWidth - width) / 2);
                        Top = ownerTop + Math.Max(0, (ownerHeight - height) / 2);
                        return;
                    }
                }
            }
            catch
            {
            }

            CenterOnScreenFallback();
        }

        private void CenterOnScreenFallback()
        {
            UpdateLayout();
            double width = ResolvePositiveSize(ActualWidth, Width, 980d);
            double height = ResolvePositiveSize(ActualHeight, Height, 640d);
            Rect workArea = SystemParameters.WorkArea;
            Left = workArea.Left + Math.Max(0, (workArea.Width - width) / 2);
            Top = workArea.Top + Math.Max(0, (workArea.Height - height) / 2);
        }

        private static double ResolvePositiveSize(double actual, double declared, double fallback)
        {
            // Prefers the laid-out size, then the declared Width or Height (NaN when unset), then
            // the fallback; values of 1 or less count as not yet sized.
            if (!double.IsNaN(actual) && actual > 1d)
            {
                return actual;
            }
            if (!double.IsNaN(declared) && declared > 1d)
            {
                return declared;
            }
            return fallback;
        }

    }
}
