/*
 * Shows one reusable points-insufficient window, whether the request comes through
 * DrareriaSessionEvents.PromptDialogRequested or through ShowPromptDialog. Initialize records the
 * calling thread's dispatcher and subscribes to the event once. Each request then passes through
 * OnPromptDialogRequested, which moves the work onto that dispatcher before calling ShowWindow.
 * ShowWindow creates the window on first use and afterwards only swaps its content and activates
 * it. OnWindowClosed clears the shared instance under the same lock, so the next request builds a
 * fresh window.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Services;
using LordaFen.Views;

/// <summary>
/// 积分不足提示服务
/// 订阅 DrareriaSessionEvents.PromptDialogRequested 事件，复用单窗口切换内容
/// </summary>
internal static class PointsDialogController
{
    /// <summary>
    /// Set once Initialize has subscribed, so repeated calls do not attach the handler twice.
    /// </summary>
    private static bool _isInitialized;
    /// <summary>
    /// Dispatcher of whichever thread first ran Initialize; all window work is routed to it.
    /// </summary>
    private static System.Windows.Threading.Dispatcher _uiDispatcher;

    // 单窗口复用：外层窗口单例
    private static PointsInsufficientWindow _windowInstance;
    /// <summary>
    /// Guards _windowInstance, which ShowWindow reads and creates and OnWindowClosed clears.
    /// </summary>
    private static readonly object _windowLock = new object();

    /// <summary>
    /// 初始化事件订阅
    /// </summary>
    public static void Initialize()
    {
        if (_isInitialized)
        {
            CoraLogger.LogDebug("Initialize() 已执行，跳过重复初始化");
            return;
        }

        // CurrentDispatcher belongs to the calling thread, so Initialize must run on the UI thread
        // for later marshalling to reach it.
        _uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _isInitialized = true;
        DrareriaSessionEvents.PromptDialogRequested += OnPromptDialogRequested;
        CoraLogger.LogInfo(
            $"Initialize() 完成，事件已订阅 uiDispatcherAvailable={_uiDispatcher != null}");
    }

    private static void OnPromptDialogRequested(object sender, PromptDialogPayload payload)
    {
        CoraLogger.LogInfo(
            $"PromptDialogRequested 已触发 title={payload?.Title} featureName={payload?.FeatureName}");

        // Prefers the captured dispatcher and falls back to the application's dispatcher when none
        // was captured.
        var dispatcher = _uiDispatcher ?? Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            CoraLogger.LogWarning(StringTable.bgg(-533143783));
            // With no dispatcher at all, the window is shown directly on the current thread.
            ShowWindow(payload);
            return;
        }

        // Already on the dispatcher's thread, the window is shown synchronously.
        if (dispatcher.CheckAccess())
        {
            ShowWindow(payload);
            return;
        }

        CoraLogger.LogDebug("未在 UI 线程，调度到 Dispatcher.BeginInvoke");
        // BeginInvoke only queues the work, so the raising thread returns before the window
        // appears.
        dispatcher.BeginInvoke(new System.Action(() => ShowWindow(payload)));
    }

    /// <summary>
    /// 未初始化时先初始化，再按请求事件的流程显示窗口。
    /// </summary>
    internal static void ShowPromptDialog(PromptDialogPayload payload)
    {
        if (!_isInitialized)
        {
            // Lazy initialization here also captures the current thread's dispatcher and
            // subscribes to the event.
            Initialize();
        }

        // Reuses the event path with a null sender, so direct calls get the same thread
        // marshalling.
        OnPromptDialogRequested(null, payload);
    }

    /// <summary>
    /// 复用外层窗口：第一次创建并 Show()，第二次起仅更新内容并 Activate()
    /// </summary>
    private static void ShowWindow(PromptDialogPayload payload)
    {
        // A null payload is replaced by the points fallback payload, so the window always gets
        // content.
        var safePayload = payload ?? PromptDialogPayload.CreatePointsFallback(false);

        // The create-or-reuse decision is made inside the lock; Show or Activate runs after the
        // lock is released.
        PointsInsufficientWindow existingWindow = null;
        var reuseExisting = false;
        lock (_windowLock)
        {
            if (_windowInstance != null)
            {
                // 已有窗口实例：仅更新内容
                _windowInstance.ApplyPayload(safePayload);

                // 如果窗口被最小化，先恢复
                if (_windowInstance.WindowState == WindowState.Minimized)
                {
                    // A minimized window is restored first so that the reused window becomes
                    // visible again when it is activated.
                    _windowInstance.WindowState = WindowState.Normal;
                }

                existingWindow = _windowInstance;
                reuseExisting = true;
                CoraLogger.LogInfo("内容已更新并 Activate()");
            }
            else
            {
                // 首次创建窗口
                _windowInstance = new PointsInsufficientWindow();
                _windowInstance.ApplyPayload(safePayload);
                CoraLogger.LogInfo("首次创建窗口并 Show()");

                // IntPtr.Zero means there is no host window, and the dialog stays unowned.
                var currentHostHandle = CdrServiceLocator.GetCurrentHostHandle();
                if (currentHostHandle != IntPtr.Zero)
                {
                    var helper = new WindowInteropHelper(_windowInstance);
                    // The owner is set before Show so the dialog stacks with the host window.
                    helper.Owner = currentHostHandle;
                    CoraLogger.LogDebug("已绑定当前宿主 owner 句柄，保持和 WebView 同一窗口层级");
                }

                // Clearing the singleton on close lets the next request create a new window.
                _windowInstance.Closed += OnWindowClosed;

                existingWindow = _windowInstance;
            }
        }

        if (existingWindow == null)
        {
            return;
        }

        if (reuseExisting)
        {
            // The reused window is already shown, so it is only brought to the front.
            existingWindow.Activate();
            return;
        }

        existingWindow.Show();
    }

    /// <summary>
    /// 窗口关闭事件：清空引用，等待下次积分不足时新建
    /// </summary>
    private static void OnWindowClosed(object sender, System.EventArgs e)
    {
        lock (_windowLock)
        {
            if (_windowInstance != null)
            {
                // The handler is detached before the reference is dropped, so the closed window
                // keeps no link back to this class.
                _windowInstance.Closed -= OnWindowClosed;
                _windowInstance = null;
                CoraLogger.LogInfo("窗口已关闭，单例引用已清除");
            }
        }
    }

}
