/*
 * ShowOrActivate keeps a single image-compare window. On the first request it creates the window,
 * and on later requests it restores and brings the existing one forward. Calls from other threads
 * are re-posted to the UI dispatcher, so the static _instance is only read and written on the UI
 * thread. The window hosts an ImageCompareView in contentHost and closes on Escape. When it
 * closes, it cleans up that view and clears _instance if the reference still points to this
 * window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using LordaFen.Common;
using SilverUtil.Logging;

namespace LordaFen.Views
{
    /// <summary>
    /// 多图像对比工具窗口
    /// </summary>
    public partial class ImageCompareWindow
    {
        private static ImageCompareWindow _instance;
        private readonly ImageCompareView _compareView;

        public ImageCompareWindow()
        {
            InitializeComponent();
            _compareView = new ImageCompareView();

            contentHost.Content = _compareView;
            WindowPlacement.PlaceWindow(this, true);
            Closed += WindowOnClosed;
            PreviewKeyDown += OnKeyDown;
        }

        /// <summary>
        /// 单实例显示
        /// </summary>
        public static void ShowOrActivate()
        {
            var app = Application.Current;
            if (app == null) return;
            if (!app.Dispatcher.CheckAccess())
            {
                // BeginInvoke queues the call without waiting, so an off-thread caller returns
                // before the window exists.
                app.Dispatcher.BeginInvoke(new Action(ShowOrActivate));
                return;
            }

            if (_instance != null)
            {
                try
                {
                    // A minimized window is restored first so the activation and foreground calls
                    // below act on a visible window. Any failure in these steps is only logged.
                    if (_instance.WindowState == WindowState.Minimized)
                        _instance.WindowState = WindowState.Normal;
                    HostWindowBridge.BringToForeground(_instance);
                    _instance.Activate();
                    _instance.Focus();
                    HostWindowBridge.EnsureForeground(_instance);
                }
                catch (Exception ex)
                {
                    LocalLogger.Warn("ImageCompare", "激活窗口失败: " + ex.Message);
                }
                return;
            }

            var window = new ImageCompareWindow();
            window.Show();
            // _instance is set only after Show returns, so a Show that throws leaves no stale
            // reference behind.
            _instance = window;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void WindowOnClosed(object sender, EventArgs e)
        {
            _compareView?.Cleanup();
            // Only this window's own reference is cleared, so a different window held in _instance
            // stays tracked.
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }
    }
}
