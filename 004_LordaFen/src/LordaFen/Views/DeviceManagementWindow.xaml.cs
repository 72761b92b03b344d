/*
 * Shows one modal device-management window, owned by the host application's window and centred
 * over it. ShowOrActivate reuses the instance if it is visible; otherwise it builds a new window,
 * sets the host handle as native owner and blocks in ShowDialog, clearing the static field on
 * close. Once the native handle exists, the window is placed over the host's rectangle, or centred
 * in the work area if that fails.
 */
using LordaFen.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace LordaFen.Views
{
    /// <summary>
    /// DeviceManagementWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceManagementWindow : Window
    {
        /// <summary>
        /// Holds the window currently shown, or null, shared by ShowOrActivate and the Closed
        /// handler.
        /// </summary>
        private static DeviceManagementWindow _instance;

        public DeviceManagementWindow()
        {
            // Must run first so a DataContext set in XAML exists for the view-model check below; a
            // DataContext assigned later leaves RequestClose unsubscribed.
            InitializeComponent();

            // 窗口句柄就绪后做一次最终定位（确保 Owner 已设置）
            SourceInitialized += OnSourceInitialized;

            // ViewModel 发出关闭请求时执行窗口关闭
            if (this.DataContext is DeviceManagementViewModel vm)
                vm.RequestClose += OnRequestClose;
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            RepositionOverCadWindow();
        }

        /// <summary>强制拿 CAD 前台句柄后再定位（比 XAML 时序更稳）</summary>
        private void RepositionOverCadWindow()
        {
            // A zero handle, a failed rectangle read or any exception falls through to work-area
            // centring.
            try
            {
                IntPtr owner = LordaFen.Common.CdrServiceLocator.GetCurrentHostHandle();
                if (owner != IntPtr.Zero && HostWindowBridge.GetWindowRect(owner, out var rect))
                {
                    var scale = DpiHelper.GetDpiScale(this);
                    // A scale near zero becomes 1.0 so the divisions below never divide by zero.
                    double dpiX = Math.Abs(scale.ScaleX) < 0.001 ? 1.0 : scale.ScaleX;
                    double dpiY = Math.Abs(scale.ScaleY) < 0.001 ? 1.0 : scale.ScaleY;

                    // Before layout ActualWidth is 0 and Width may be NaN, so a fallback size
                    // keeps the centring arithmetic finite.
                    double width = SanitizeDimension(ActualWidth, Width, 1000);
                    double height = SanitizeDimension(ActualHeight, Height, 700);

                    double left = rect.Left / dpiX;
                    double top = rect.Top / dpiY;
                    double cadWidth = (rect.Right - rect.Left) / dpiX;
                    double cadHeight = (rect.Bottom - rect.Top) / dpiY;

                    // Example: host at x=0, 1920 wide at scale 1.0, window 1000 wide gives Left =
                    // 460; a host narrower than the window gives offset 0.
                    Left = left + Math.Max(0, (cadWidth - width) / 2);
                    Top = top + Math.Max(0, (cadHeight - height) / 2);
                    return;
                }
            }
            catch { }

            // 拿不到 CAD 句柄时，退回主屏居中
            CenterOverCurrentScreen();
        }

        /// <summary>主屏居中（拿不到 CAD 句柄的兜底）</summary>
        private void CenterOverCurrentScreen()
        {
            double width = SanitizeDimension(ActualWidth, Width, 1000);
            double height = SanitizeDimension(ActualHeight, Height, 700);

            Rect workArea = SystemParameters.WorkArea;
            Left = workArea.Left + Math.Max(0, (workArea.Width - width) / 2);
            Top = workArea.Top + Math.Max(0, (workArea.Height - height) / 2);
        }

        /// <summary>
        /// Returns the first of actual or requested that is a number above 1, else fallback; (0,
        /// NaN, 1000) gives 1000.
        /// </summary>
        private static double SanitizeDimension(double actual, double requested, double fallback)
        {
            if (!double.IsNaN(actual) && actual > 1)
                return actual;
            if (!double.IsNaN(requested) && requested > 1)
                return requested;
            return fallback;
        }

        /// <summary>
        /// 显示或激活设备管理窗口（单例模式）
        /// </summary>
        public static void ShowOrActivate()
        {
            // A non-null but hidden instance is not reused; a new window replaces it below.
            if (_instance != null)
            {
                if (_instance.WindowState == WindowState.Minimized)
                    _instance.WindowState = WindowState.Normal;

                if (_instance.IsVisible)
                {
                    _instance.Activate();
                    _instance.Focus();
                    return;
                }
            }

            var window = new DeviceManagementWindow();

            // 关键：手动指定 Owner，让模态窗口在调用时就建立"对 CAD 主窗口"的正确归属
            // ShowDialog() 默认 Owner 取 Application.Current.MainWindow，在 CAD 外部 exe 里可能不是 CAD 主窗口
            IntPtr owner = LordaFen.Common.CdrServiceLocator.GetCurrentHostHandle();
            if (owner != IntPtr.Zero)
            {
                var helper = new WindowInteropHelper(window);
                helper.Owner = owner;
            }

            _instance = window;
            // The identity check stops an older window's Closed from clearing a newer instance.
            window.Closed += (s, e) =>
            {
                if (_instance == window)
                {
                    _instance = null;
                }
            };

            window.ShowDialog();
        }

        private void OnRequestClose()
        {
            // Invoke runs the close on the window's dispatcher thread, whichever thread raised
            // RequestClose.
            Dispatcher.Invoke(Close);
        }

        /// <summary>
        /// 在设备管理窗口中按下 Esc 键时，直接关闭窗口。
        /// 采用 PreviewKeyDown 在 Tunneling 阶段抢先响应。
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                // Marking Escape handled stops further routing and skips base handling.
                e.Handled = true;
            }
            else
            {
                base.OnPreviewKeyDown(e);
            }
        }
    }
}
