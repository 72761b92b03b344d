/*
 * Opens one modeless prompt for the whole process and can be called from any thread.
 * ShowCallbackDialog moves the work onto the application dispatcher. There it either refreshes the
 * window already held in the static _instance or builds a new one owned by the host handle. The
 * Closed handler is what lets the next call create a fresh window.
 */
using System;
using LordaFen.Services;
using DrareriaShared.UI.Controls;
using System.Windows;
using System.Windows.Input;

namespace Dialogs
{
    /// <summary>
    /// 带回调的提示对话框（单例、非模态）。
    /// 已打开时再次调用只替换正文与回调并激活窗口；
    /// 点击确认按钮后先关闭窗口，再执行回调。
    /// </summary>
    internal sealed partial class CallbackDialog : SelroNexDialogBase
    {
        private const string DialogTitle = "提示";

        /// <summary>
        /// Holds the one open dialog or null. It is written only inside Body on the dispatcher
        /// thread and in Dialog_Closed.
        /// </summary>
        private static CallbackDialog _instance;
        private Action _callback;

        // ── 构造 ──────────────────────────────────────────────────────────────

        private CallbackDialog(string message, Action callback)
        {
            InitializeComponent();
            ApplyControlTitle();
            ApplyContent(message, callback);
            // 对话框关闭后清空单例引用，允许再次打开
            Closed += Dialog_Closed;
            PreviewKeyDown += Dialog_PreviewKeyDown;
        }

        // ── 关键入口 ──────────────────────────────────────────────────────────

        internal static void ShowCallbackDialog(nint hostHwnd, string message, Action callback)
        {
            var current = System.Windows.Application.Current;
            // Without a WPF Application there is no dispatcher to show a window on, so the request
            // is dropped without any message.
            if (current == null) return;

            void Body()
            {
                if (_instance != null)
                {
                    _instance.ApplyContent(message, callback);   // 已存在：替换正文与回调
                    try { _instance.Activate(); } catch { }
                    return;
                }
                var dlg = new CallbackDialog(message, callback);
                try
                {
                    // A zero handle leaves the dialog unowned. If setting the owner throws, the
                    // error is logged and the dialog is still shown.
                    if (hostHwnd != IntPtr.Zero)
                        new System.Windows.Interop.WindowInteropHelper(dlg).Owner = hostHwnd;
                }
                catch (Exception ex)
                {
                    SilverUtil.Logging.LocalLogger.Warn(nameof(CallbackDialog), "宿主句柄设置失败:" + ex.Message, string.Empty, 0);
                }
                _instance = dlg;
                dlg.Show();
            }

            // When called off the UI thread, Body is queued with BeginInvoke, so this method
            // returns before the dialog exists.
            if (!current.Dispatcher.CheckAccess())
                current.Dispatcher.BeginInvoke((Action)Body);
            else
                Body();
        }

        // ── 内部实现 ──────────────────────────────────────────────────────────

        private void ApplyContent(string message, Action callback)
        {
            bodyText.Text = ModulePromptText.BuildBody(message);
            _callback = callback;
        }

        private void ApplyControlTitle()
        {
            Title = DialogTitle;
            titleBar.Title = DialogTitle;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // The callback is copied and Close runs first. Close fires Dialog_Closed synchronously
            // and clears _instance. A callback that opens another CallbackDialog therefore gets a
            // new window instead of refreshing this closing one.
            var callback = _callback;
            Close();
            try
            {
                callback?.Invoke();
            }
            catch (Exception ex)
            {
                SilverUtil.Logging.LocalLogger.Warn(nameof(CallbackDialog), "回调执行失败:" + ex.Message, string.Empty, 0);
            }
        }

        private void Dialog_Closed(object sender, EventArgs e)
        {
            // The identity check means a closing window only clears the static reference when that
            // reference still points to itself.
            if (_instance == this)
                _instance = null;
        }

        private void Dialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the dialog without running the callback.
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
