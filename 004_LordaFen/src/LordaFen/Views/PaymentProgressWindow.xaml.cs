/*
 * Shows one of six payment states in a self-bound window. Each Show* method passes fixed title and
 * message texts, a tone, a busy flag and a support flag to ApplyState, which skips repeats of the
 * last state and otherwise writes the texts, order-id line, progress bar, support button and
 * StatusTone. Placement happens once, either on Loaded or on the first ApplyState after loading,
 * centring the window over the host client area reported by CdrServiceLocator or over the work
 * area, then raising it 70 DIP. Every close route passes through OnClosing, which cancels the
 * close when PaymentProgressManager.RaiseProgressQuery returns false. The support button raises
 * SupportRequested and is only visible in the timeout state.
 */
using LordaFen.Common;
using LordaFen.ViewModels;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace LordaFen.Views
{
    public partial class PaymentProgressWindow : Window
    {
        /// <summary>
        /// Defaults to Attention and is set by ApplyState; since DataContext is the window itself,
        /// XAML bindings can react to it.
        /// </summary>
        public static readonly DependencyProperty StatusToneProperty =
            DependencyProperty.Register(nameof(StatusTone), typeof(RechargeMessageTone), typeof(PaymentProgressWindow), new PropertyMetadata(RechargeMessageTone.Attention));

        /// <summary>
        /// The fields from here through _tone, plus _isBusy at the end of the class, hold the last
        /// state applied, which ApplyState compares against to skip unchanged updates.
        /// </summary>
        private bool _isSupportMode;
        /// <summary>
        /// Set once centring has run, shared by OnLoaded and ApplyState so the window is positioned
        /// only once and later state changes do not move it after the user drags it.
        /// </summary>
        private bool _isLayoutApplied;
        private string _title = string.Empty;
        private string _message = string.Empty;
        private string _footer = string.Empty;
        private string _orderId = string.Empty;
        private RechargeMessageTone _tone = RechargeMessageTone.Attention;

        public PaymentProgressWindow()
        {
            InitializeComponent();
            // Binding to itself lets XAML read StatusTone and other window members.
            DataContext = this;
            Loaded += OnLoaded;
        }

        public RechargeMessageTone StatusTone
        {
            get { return (RechargeMessageTone)GetValue(StatusToneProperty); }
            set { SetValue(StatusToneProperty, value); }
        }

        public void ShowOpeningBrowser()
        {
            // No order id is passed, so the order-id line stays collapsed; the progress bar is
            // shown.
            ApplyState(
                "正在打开支付页面",
                "订单已创建，请在浏览器完成支付。完成后点击 UPA 底部“刷新”。",
                "订单号",
                null,
                RechargeMessageTone.Attention,
                true,
                false);
        }

        public void ShowPending(string orderId, string detail)
        {
            ApplyState(
                "支付结果确认中",
                "如果已经完成支付，状态可能存在短暂延迟，页面会继续确认。",
                detail,
                orderId,
                RechargeMessageTone.Attention,
                true,
                false);
        }

        public void ShowQuerying(string orderId, string detail)
        {
            ApplyState(
                "正在查询支付结果",
                "如果已经完成支付，页面会继续确认余额与积分是否到账。",
                detail,
                orderId,
                RechargeMessageTone.Accent,
                true,
                false);
        }

        public void ShowSuccess(string orderId, string detail)
        {
            // Success and failure are final states: the progress bar and the support button are
            // both hidden.
            ApplyState(
                "支付已完成",
                "余额与积分数据已刷新，可以关闭窗口继续使用。",
                detail,
                orderId,
                RechargeMessageTone.Success,
                false,
                false);
        }

        public void ShowFailed(string orderId, string detail)
        {
            ApplyState(
                "支付未完成",
                "没有确认到支付成功。请稍后检查账单，或联系客服确认订单状态。",
                detail,
                orderId,
                RechargeMessageTone.Danger,
                false,
                false);
        }

        public event EventHandler SupportRequested;

        /// <summary>
        /// The only state that enables support mode, revealing the support button while hiding the
        /// progress bar.
        /// </summary>
        public void ShowTimeoutPending(string orderId, string detail)
        {
            ApplyState(
                "查询超时",
                "暂未确认支付结果。订单仍然有效，请先在 UPA 页面继续支付，完成后再刷新订单。",
                detail,
                orderId,
                RechargeMessageTone.Attention,
                false,
                true);
        }

        private void OnSupportClick(object sender, RoutedEventArgs e)
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot null it out.
            var handler = SupportRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Skips centring if a state update already ran it after loading.
            if (_isLayoutApplied)
            {
                return;
            }

            CenterOnHostOrScreen();
            _isLayoutApplied = true;
        }

        private void ApplyState(string title, string message, string footer, string orderId, RechargeMessageTone tone, bool isBusy, bool isSupportMode)
        {
            // Nulls are normalised to empty strings, so null and "" count as the same value in the
            // comparison below.
            string nextTitle = title ?? string.Empty;
            string nextMessage = message ?? string.Empty;
            string nextFooter = footer ?? string.Empty;
            string nextOrderId = orderId ?? string.Empty;

            // When all seven values match the last applied state, the controls are left as they
            // are.
            if (string.Equals(_title, nextTitle, StringComparison.Ordinal)
                && string.Equals(_message, nextMessage, StringComparison.Ordinal)
                && string.Equals(_footer, nextFooter, StringComparison.Ordinal)
                && string.Equals(_orderId, nextOrderId, StringComparison.Ordinal)
                && _tone == tone
                && _isBusy == isBusy
                && _isSupportMode == isSupportMode)
            {
                return;
            }

            _title = nextTitle;
            _message = nextMessage;
            _footer = nextFooter;
            _orderId = nextOrderId;
            _tone = tone;
            _isBusy = isBusy;
            _isSupportMode = isSupportMode;

            StatusTone = tone;
            titleText.Text = _title;
            subtitleText.Text = _message;
            detailText.Text = _footer;
            // A blank or whitespace order id collapses the order-id line instead of showing a bare
            // label.
            orderIdText.Text = string.IsNullOrWhiteSpace(_orderId) ? string.Empty : "订单号：" + _orderId;
            orderIdText.Visibility = string.IsNullOrWhiteSpace(_orderId) ? Visibility.Collapsed : Visibility.Visible;
            progressBar.Visibility = _isBusy ? Visibility.Visible : Visibility.Collapsed;
            supportButton.Visibility = _isSupportMode ? Visibility.Visible : Visibility.Collapsed;

            // Centres only if the window is already loaded and not yet placed; before loading,
            // OnLoaded does it.
            if (!_isLayoutApplied && IsLoaded)
            {
                CenterOnHostOrScreen();
                _isLayoutApplied = true;
            }
        }

        private void OnExitClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A false result cancels the close. This covers the exit button, Escape, the system
            // close and any other Close call.
            if (!PaymentProgressManager.RaiseProgressQuery())
            {
                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void HeaderPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove runs only for a single press with the button still held; any exception it
            // throws is ignored.
            if (e.ClickCount == 1 && e.LeftButton == MouseButtonState.Pressed)
            {
                try
                {
                    DragMove();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 将进度窗口相对宿主窗口客户区居中显示。
        /// 通过 <see cref="HostWindowBridge.GetClientScreenRect"/> 获取客户区屏幕坐标（物理像素），
        /// 换算为 DIP 后设置 <see cref="System.Windows.Window.Left"/>/<see cref="System.Windows.Window.Top"/>，
        /// 与 Toast（<see cref="LordaFen.Views.NotificationWindow"/>）的定位保持同一坐标体系。
        /// 当获取宿主窗口失败时回退到屏幕工作区居中。
        /// </summary>
        private void CenterOnHostOrScreen()
        {
            try
            {
                IntPtr hostHandle = CdrServiceLocator.GetCurrentHostHandle();
                if (hostHandle != IntPtr.Zero)
                {
                    var interopHelper = new WindowInteropHelper(this);
                    // An owner already assigned is kept; otherwise the host window becomes the
                    // owner.
                    if (interopHelper.Owner == IntPtr.Zero)
                    {
                        interopHelper.Owner = hostHandle;
                    }

                    // 先 UpdateLayout 让窗口的 Width/Height 已经稳定（Auto 模式可能需要 layout 后才确定），
                    // 后面才能拿到相对准确的 ActualWidth/ActualHeight 用于居中计算。
                    UpdateLayout();

                    HostWindowBridge.HostBounds hostRect;
                    if (HostWindowBridge.GetClientScreenRect(hostHandle, out hostRect))
                    {
                        var dpi = DpiHelper.GetDpiScale(this);
                        double dpiX = Math.Abs(dpi.ScaleX) < 0.001 ? 1.0 : dpi.ScaleX;
                        double dpiY = Math.Abs(dpi.ScaleY) < 0.001 ? 1.0 : dpi.ScaleY;

                        // When neither ActualWidth/ActualHeight nor Width/Height is above 1,
                        // 430x250 is assumed.
                        double actualWidth = ResolveActualDimension(ActualWidth, Width, 430);
                        double actualHeight = ResolveActualDimension(ActualHeight, Height, 250);

                        // 客户区屏幕 DIP 坐标 = 客户区 Device（像素）/ DPI。
                        double clientLeftDip = hostRect.Left / dpiX;
                        double clientTopDip = hostRect.Top / dpiY;
                        double clientWidthDip = (hostRect.Right - hostRect.Left) / dpiX;
                        double clientHeightDip = (hostRect.Bottom - hostRect.Top) / dpiY;

                        // Example: a 1600x900 px client at scale 1.25 is 1280x720 DIP; a 430x250
                        // window gets Left = client left + 425 and Top = client top + 235 - 70 =
                        // 165. Both Max calls stop negative offsets when the window is larger than
                        // the client area.
                        Left = clientLeftDip + Math.Max(0, (clientWidthDip - actualWidth) / 2);
                        // 垂直居中后再上移 70 DIP。
                        Top = clientTopDip + Math.Max(0, (clientHeightDip - actualHeight) / 2) - 70;
                        return;
                    }
                }
            }
            catch
            {
            }

            // 回退：以主屏工作区居中。
            var workArea = SystemParameters.WorkArea;
            // The fallback also runs after any exception in the host path and applies the same 70
            // DIP raise.
            double actualWidthFallback = ResolveActualDimension(ActualWidth, Width, 430);
            double actualHeightFallback = ResolveActualDimension(ActualHeight, Height, 250);
            Left = workArea.Left + Math.Max(0, (workArea.Width - actualWidthFallback) / 2);
            Top = workArea.Top + Math.Max(0, (workArea.Height - actualHeightFallback) / 2) - 70;
        }

        /// <summary>
        /// Returns the first value that is not NaN and is above 1: the laid-out size, then the
        /// fixed size (NaN when Auto), then the fallback. For example, before layout ActualWidth 0
        /// and Width NaN give 430.
        /// </summary>
        private static double ResolveActualDimension(double actual, double fixedSize, double fallback)
        {
            if (!double.IsNaN(actual) && actual > 1)
            {
                return actual;
            }

            if (!double.IsNaN(fixedSize) && fixedSize > 1)
            {
                return fixedSize;
            }

            return fallback;
        }

        /// <summary>
        /// Busy flag of the last applied state; when set, the progress bar is visible.
        /// </summary>
        private bool _isBusy;
    }
}
