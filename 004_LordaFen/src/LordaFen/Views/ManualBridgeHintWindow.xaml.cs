/*
 * A display-only hint bar that must not take focus from the host application. Once its native
 * window exists, it adds extended style bits, including the no-activate and tool-window flags. It
 * also hooks the window procedure so that mouse activation is answered with MA_NOACTIVATE.
 * SourceInitialized is used because the native handle does not exist yet when the constructor
 * runs.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace LordaFen.Views
{
    /// <summary>
    /// 手动桥下载引导浮条。无任何交互，仅展示文案。
    /// </summary>
    public partial class ManualBridgeHintWindow
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public ManualBridgeHintWindow()
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
        }

        private void OnSourceInitialized()
        {
            var handle = new WindowInteropHelper(this).Handle;
            // Without a handle, neither the styles nor the hook are applied.
            if (handle == IntPtr.Zero) return;
            // The current extended style is read first and the new bits are ORed in, so existing
            // style bits are kept.
            var exStyle = GetWindowLong(handle, -20);
            const int noActivate = 0x08000000;
            const int toolWindow = 0x00000080;
            SetWindowLong(handle, -20, exStyle | 0x00000020 | noActivate | toolWindow);

            var source = System.Windows.Interop.HwndSource.FromHwnd(handle);
            // If no HwndSource is found, the styles still apply but clicks are not intercepted.
            source?.AddHook(WndProc);
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            OnSourceInitialized();
        }

        /// <summary>
        /// A click on the bar never activates it (WM_MOUSEACTIVATE answered with MA_NOACTIVATE), so
        /// the focus stays in CorelDRAW.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_MOUSEACTIVATE = 0x0021;
            const int MA_NOACTIVATE = 3;
            if (msg == WM_MOUSEACTIVATE)
            {
                handled = true;
                return new IntPtr(MA_NOACTIVATE);
            }
            // Other messages return zero without setting handled, so they go on to normal
            // processing.
            return IntPtr.Zero;
        }
    }
}
