/*
 * Keeps at most one payment progress window alive and drives it from any thread. Each Show method
 * wraps its title and message in a small object whose Apply calls one window state method.
 * InvokeOnDispatcher then runs ShowWindow with that Apply on the stored UI dispatcher, and
 * ShowWindow reuses or creates the window, applies the state, and shows a new window modally
 * through a posted callback. The window's Closed and SupportRequested events are forwarded as the
 * static ProgressClosed and SupportRequested events, and RaiseProgressQuery lets subscribers veto
 * continuing.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using LordaFen.Common;
using LordaFen.Views;

/// <summary>
/// 支付进度窗口的唯一实例管理：在界面线程上创建/激活窗口，并转发关闭与求助事件。
/// </summary>
internal static partial class PaymentProgressManager
{
    private static readonly object syncRoot = new object();
    private static PaymentProgressWindow currentWindow;
    /// <summary>
    /// This dispatcher is captured on the first Show call and used for every later one.
    /// </summary>
    private static Dispatcher uiDispatcher;

    /// <summary>
    /// These static events are subscribed only through the Add and Remove methods below.
    /// </summary>
    private static event EventHandler<CancelEventArgs2> ProgressQuery;
    private static event EventHandler ProgressClosed;
    private static event EventHandler SupportRequested;

    public static void AddProgressQueryHandler(EventHandler<CancelEventArgs2> handler)
    {
        ProgressQuery += handler;
    }

    public static void RemoveProgressQueryHandler(EventHandler<CancelEventArgs2> handler)
    {
        ProgressQuery -= handler;
    }

    public static void AddProgressClosedHandler(EventHandler handler)
    {
        ProgressClosed += handler;
    }

    public static void RemoveProgressClosedHandler(EventHandler handler)
    {
        ProgressClosed -= handler;
    }

    public static void AddSupportRequestedHandler(EventHandler handler)
    {
        SupportRequested += handler;
    }

    public static void RemoveSupportRequestedHandler(EventHandler handler)
    {
        SupportRequested -= handler;
    }

    public static void ShowProgress()
    {
        // The delegate to ShowOpeningBrowser is built once and cached, since this call carries no
        // title or message.
        InvokeOnDispatcher(ProgressActionCache.cachedAction ?? (ProgressActionCache.cachedAction = ProgressActionCache.instance.Apply));
    }

    /// <summary>
    /// Each Apply maps to a differently named window method: ShowCaption shows the pending state,
    /// ShowSupport the querying state, ShowStatus success, ShowNotice failure and ShowPrompt the
    /// timeout-pending state.
    /// </summary>
    public static void ShowCaption(string title, string message)
    {
        InvokeOnDispatcher(new ShowCaptionArgs { title = title, message = message }.Apply);
    }

    public static void ShowSupport(string title, string message)
    {
        InvokeOnDispatcher(new ShowSupportArgs { title = title, message = message }.Apply);
    }

    public static void ShowStatus(string title, string message)
    {
        InvokeOnDispatcher(new ShowStatusArgs { title = title, message = message }.Apply);
    }

    public static void ShowNotice(string title, string message)
    {
        InvokeOnDispatcher(new ShowNoticeArgs { title = title, message = message }.Apply);
    }

    public static void ShowPrompt(string title, string message)
    {
        InvokeOnDispatcher(new ShowPromptArgs { title = title, message = message }.Apply);
    }

    /// <summary>询问订阅方是否允许继续；任一订阅方取消则返回 false。</summary>
    public static bool RaiseProgressQuery()
    {
        // One args object is passed to every subscriber, so a cancel set by any one of them
        // sticks; with no subscribers the result is true.
        var args = new CancelEventArgs2();
        ProgressQuery?.Invoke(null, args);
        return !args.GetCancelled();
    }

    private static void DetachWindowHandlers(object sender, EventArgs e)
    {
        var window = sender as PaymentProgressWindow;
        if (window != null)
        {
            window.SupportRequested -= OnSupportRequested;
            window.Closed -= DetachWindowHandlers;
        }
    }

    private static void OnSupportRequested(object sender, EventArgs e)
    {
        SupportRequested?.Invoke(sender, e);
    }

    private static void InvokeOnDispatcher(Action<PaymentProgressWindow> configure)
    {
        // The first call must run on the UI thread, because its dispatcher is stored and later
        // calls from other threads are marshalled to it with a blocking Invoke.
        var dispatcher = uiDispatcher ?? Dispatcher.CurrentDispatcher;
        uiDispatcher = dispatcher;
        if (dispatcher.CheckAccess())
        {
            ShowWindow(configure);
            return;
        }

        dispatcher.Invoke(new Action(() => ShowWindow(configure)));
    }

    private static void ShowWindow(Action<PaymentProgressWindow> configure)
    {
        PaymentProgressWindow window = null;
        var isNew = false;
        lock (syncRoot)
        {
            if (currentWindow != null)
            {
                // An existing window is restored from minimized and reused instead of a second one
                // being opened.
                if (currentWindow.WindowState == WindowState.Minimized)
                {
                    currentWindow.WindowState = WindowState.Normal;
                }

                window = currentWindow;
            }
            else
            {
                currentWindow = new PaymentProgressWindow();
                var hostHandle = CdrServiceLocator.GetCurrentHostHandle();
                // When a host window handle exists, it becomes the owner, which ties the dialog to
                // the host window.
                if (hostHandle != IntPtr.Zero)
                {
                    var helper = new WindowInteropHelper(currentWindow);
                    helper.Owner = hostHandle;
                }

                // OnWindowClosed clears currentWindow, and DetachWindowHandlers unhooks the
                // support forwarding and itself once the window closes.
                currentWindow.Closed += OnWindowClosed;
                currentWindow.SupportRequested += OnSupportRequested;
                currentWindow.Closed += DetachWindowHandlers;
                window = currentWindow;
                isNew = true;
            }
        }

        if (window == null)
        {
            return;
        }

        // The state is applied before the window is shown, so the window opens with the requested
        // content.
        configure?.Invoke(window);

        if (window.IsVisible)
        {
            window.Activate();
            return;
        }

        // An existing window that is not visible yet is only reconfigured here, because the show
        // callback queued when it was created will display it.
        if (isNew)
        {
            // ShowDialog is posted rather than called, so this call returns before the modal loop
            // begins; the callback checks IsVisible again in case the window was already shown.
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (window.IsVisible)
                {
                    window.Activate();
                    return;
                }

                window.ShowDialog();
            }));
        }
    }

    private static void OnWindowClosed(object sender, EventArgs e)
    {
        lock (syncRoot)
        {
            if (currentWindow != null)
            {
                currentWindow.Closed -= OnWindowClosed;
                // The field is cleared under the lock so that the next Show call builds a fresh
                // window.
                currentWindow = null;
            }
        }

        // The event is raised after the lock is released, with a null sender.
        ProgressClosed?.Invoke(null, EventArgs.Empty);
    }

    private sealed partial class ProgressActionCache
    {
        public static readonly ProgressActionCache instance = new ProgressActionCache();
        public static Action<PaymentProgressWindow> cachedAction;

        public void Apply(PaymentProgressWindow window)
        {
            window.ShowOpeningBrowser();
        }
    }

    private sealed partial class ShowStatusArgs
    {
        public string title;
        public string message;

        public void Apply(PaymentProgressWindow window)
        {
            window.ShowSuccess(title, message);
        }
    }

    private sealed partial class ShowPromptArgs
    {
        public string title;
        public string message;

        public void Apply(PaymentProgressWindow window)
        {
            window.ShowTimeoutPending(title, message);
        }
    }

    private sealed partial class ShowSupportArgs
    {
        public string title;
        public string message;

        public void Apply(PaymentProgressWindow window)
        {
            window.ShowQuerying(title, message);
        }
    }

    private sealed partial class ShowNoticeArgs
    {
        public string title;
        public string message;

        public void Apply(PaymentProgressWindow window)
        {
            window.ShowFailed(title, message);
        }
    }

    private sealed partial class ShowCaptionArgs
    {
        public string title;
        public string message;

        public void Apply(PaymentProgressWindow window)
        {
            window.ShowPending(title, message);
        }
    }
}
