/*
 * Toggles a modeless status notice. A call while one is open just closes it; otherwise the call
 * opens a new notice owned by the host window. ShowOrReplace marshals onto the dispatcher. The
 * static _instance tracks the open window and is cleared both by the toggle path and by the Closed
 * handler.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DrareriaShared.UI.Controls;

namespace Dialogs
{
    /// <summary>
    /// 状态提示对话框（单例、非模态；已打开时再次调用则关闭）
    /// </summary>
    internal sealed partial class NoticeDialog2 : SelroNexDialogBase
    {
        private static NoticeDialog2 _instance;

        private NoticeDialog2(string status)
        {
            InitializeComponent();
            headingText.Text = "提示";
            // A null or empty status shows a fixed placeholder; any other value is shown after a
            // prefix.
            messageText.Text = string.IsNullOrEmpty(status) ? "暂无状态" : "当前状态：" + status;
            footerText.Text = "按 Esc 关闭";
            Closed += dialog_Closed;
            PreviewKeyDown += dialog_PreviewKeyDown;
        }

        internal static void ShowOrReplace(nint hostHwnd, string status)
        {
            var app = Application.Current;
            if (app == null)
                return;

            string localStatus = status;
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke((Action)(() => ShowModelessInternal(hostHwnd, localStatus)));
                return;
            }

            ShowModelessInternal(hostHwnd, localStatus);
        }

        private static void ShowModelessInternal(nint hostHwnd, string status)
        {
            // An open notice is closed and the new status is not shown. Only the call after that
            // opens a fresh notice with its status.
            if (_instance != null)
            {
                try
                {
                    _instance.Close();
                }
                catch
                {
                }
                // Close normally clears _instance already through dialog_Closed. Resetting it here
                // also covers a Close that threw.
                _instance = null;
                return;
            }

            // 非模态，宿主 HWND 作为 Owner
            var dlg = new NoticeDialog2(status);
            try
            {
                // A zero handle leaves the notice unowned. Any failure while setting the owner is
                // swallowed, and the notice is shown anyway.
                if (hostHwnd != IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(dlg).Owner = hostHwnd;
            }
            catch
            {
            }

            _instance = dlg;
            dlg.Show();
        }

        private void dialog_Closed(object sender, EventArgs e)
        {
            if (_instance == this)
                _instance = null;
        }

        private void dialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
