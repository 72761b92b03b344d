/*
 * Connects the host application to the toolbox UI. A static push table maps case-insensitive names
 * to handlers, and three lock-free static events carry toolbox and manual-bridge notifications.
 * Init builds the toolbox window and its helper services, registers the pushes, starts article
 * polling and shows the bottom notification window; ReleaseHoldResources undoes this. Init must
 * run before ShowMain, HideMain or SwitchShow, which use the _widget it creates. Static properties
 * set in Init act as process-wide state, and a separate per-handle registry maps host windows to
 * notification windows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using LordaFen.Services;
using LordaFen.Utils;
using LordaFen.Views;
using DrareriaInterface;
using DrareriaShared.UI.Controls;
using SilverInvokeCppLib.SilverLog;

namespace LordaFen
{
    public class AttachBridge : ICallHoldInterface
    {
        // ---- 主推命名常量 ----
        public const string PushToolboxToggle      = "toolbox-toggle";   // 切换工具箱显示/隐藏
        public const string PushToolboxShow        = "toolbox-show";     // 强制显示工具箱
        public const string PushAbout              = "about";            // 打开 About
        public const string PushTheme              = "theme";            // 应用主题
        public const string PushManualBridgeEscape = "manual-bridge-escape"; // 手动接桥 ESC/清理
        public const string PushManualBridgeStep   = "manual-bridge-step";   // 手动接桥推进步骤
        public const string PushManualBridgeFinished = "manual-bridge-finished"; // 脚本结束

        // 主推分发表
        private static readonly ConcurrentDictionary<string, Action<string>> _pushTable
            = new ConcurrentDictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>注册主推处理器（线程安全）</summary>
        public static void RegisterPush(string name, Action<string> handler)
        {
            // Empty names and null handlers are ignored. Registering a name again, in any letter
            // case, replaces the earlier handler.
            if (string.IsNullOrEmpty(name) || handler == null) return;
            _pushTable[name] = handler;
        }

        /// <summary>查询是否已注册</summary>
        public static bool HasPush(string name)
            => !string.IsNullOrEmpty(name) && _pushTable.ContainsKey(name);

        /// <summary>派发主推，不存在则返回 false；异常由调用方处理</summary>
        public static bool DispatchPush(string name, string body)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // An unknown name returns false without calling anything. Exceptions thrown by the
            // handler reach the caller.
            if (!_pushTable.TryGetValue(name, out var handler) || handler == null) return false;
            // Handlers never see null: a missing body arrives as an empty string.
            handler(body ?? string.Empty);
            return true;
        }

        /// <summary>便捷：宿主在初始化阶段调用，注册关于窗口推送</summary>
        public static void RegisterAboutWindow(IntPtr hostHwnd)
        {
            // Services is read when the push arrives, not at registration, so it can be assigned
            // later. While it is null the push does nothing.
            RegisterPush(PushAbout, _ => Services?.ShowAbout(hostHwnd));
        }

        // ---- 工具箱鼠标按下事件 ----
        private static volatile Action _toolboxMouseDownHandler;

        /// <summary>
        /// add and remove rebuild the combined delegate and swap it in with CompareExchange,
        /// retrying whenever another thread changed the field in between. Concurrent subscriptions
        /// are therefore not lost.
        /// </summary>
        public static event Action ToolboxMouseDown
        {
            add
            {
                Action current, updated;
                do { current = _toolboxMouseDownHandler; updated = (Action)Delegate.Combine(current, value); }
                while (Interlocked.CompareExchange(ref _toolboxMouseDownHandler, updated, current) != current);
            }
            remove
            {
                Action current, updated;
                do { current = _toolboxMouseDownHandler; updated = (Action)Delegate.Remove(current, value); }
                while (Interlocked.CompareExchange(ref _toolboxMouseDownHandler, updated, current) != current);
            }
        }

        public static void RaiseToolboxMouseDown()
        {
            // Exceptions are swallowed here. A multicast delegate stops at the first handler that
            // throws, so later subscribers are then skipped.
            try { _toolboxMouseDownHandler?.Invoke(); } catch { }
        }

        // ---- 手动接桥模式变更 ----
        private static volatile Action<bool> _manualBridgeModeHandler;
        /// <summary>
        /// Uses the same compare-and-swap subscription loop as ToolboxMouseDown.
        /// </summary>
        public static event Action<bool> ManualBridgeModeChanged
        {
            add { Action<bool> cur, upd;
                  do { cur = _manualBridgeModeHandler; upd = (Action<bool>)Delegate.Combine(cur, value); }
                  while (Interlocked.CompareExchange(ref _manualBridgeModeHandler, upd, cur) != cur); }
            remove { Action<bool> cur, upd;
                     do { cur = _manualBridgeModeHandler; upd = (Action<bool>)Delegate.Remove(cur, value); }
                     while (Interlocked.CompareExchange(ref _manualBridgeModeHandler, upd, cur) != cur); }
        }
        public static void RaiseManualBridgeModeChanged(bool active)
        {
            try { _manualBridgeModeHandler?.Invoke(active); } catch { }
        }

        // ---- 工具箱展开事件 ----
        private static volatile Action _toolboxExpandedHandler;
        public static event Action ToolboxExpanded
        {
            add { Action c, u; do { c = _toolboxExpandedHandler; u = (Action)Delegate.Combine(c, value); }
                  while (Interlocked.CompareExchange(ref _toolboxExpandedHandler, u, c) != c); }
            remove { Action c, u; do { c = _toolboxExpandedHandler; u = (Action)Delegate.Remove(c, value); }
                     while (Interlocked.CompareExchange(ref _toolboxExpandedHandler, u, c) != c); }
        }
        public static void RaiseToolboxExpanded()
        {
            try { _toolboxExpandedHandler?.Invoke(); } catch { }
        }

        // 挂载工具箱窗口的主推处理器
        public static void RegisterToolboxWindow(Window toolboxWindow)
        {
            // If the window is not a CoraToolBoxView, widget is null and both pushes below are
            // registered but do nothing.
            var widget = toolboxWindow as CoraToolBoxView;
            // 工具箱开关 / 直接显示
            RegisterPush(PushToolboxToggle, _ =>
            {
                if (widget == null) return;
                if (widget.Visibility == Visibility.Visible) widget.Hide();
                else
                {
                    // The window is positioned with sizing set to Manual, and the previous mode is
                    // restored in finally even if the move throws.
                    SizeToContent old = widget.SizeToContent;
                    widget.SizeToContent = SizeToContent.Manual;
                    try
                    {
                        // A window that has not loaded yet only gets PositionReady set; the move
                        // happens after it loads.
                        if (widget.IsLoaded)
                            widget.MoveNearToolMenu();
                        else
                            widget.PositionReady = true;
                    }
                    finally
                    {
                        widget.SizeToContent = old;
                    }
                    widget.Show();
                }
            });
            RegisterPush(PushToolboxShow, _ =>
            {
                if (widget == null) return;
                if (widget.IsLoaded)
                    widget.MoveNearToolMenu();
                else
                    widget.PositionReady = true;  // 冷启动：Loaded 后再定位
                widget.Show();
            });

            // 手动接桥模式进入/退出时，把状态交给 Footer 更新状态点
            bool lastManual = false;
            // lastManual lives in the closure and persists across events. Repeated values are
            // skipped, so the footer is updated only when the mode actually changes.
            ManualBridgeModeChanged += isManual =>
            {
                if (lastManual == isManual) return;
                lastManual = isManual;
                if (widget?.HomeTab != null) widget.HomeTab.SetManualMode(isManual);
            };
        }

        private CoraToolBoxView _widget;
        private NotificationWindow _notificationWindow;
        private ToolboxVisualStateMachine _toolboxVisualStateMachine;
        private HostWindowFollowService _hostFollowSvc;
        /// <summary>
        /// This field is static so BeginBusyScope can reach it without an instance; it holds the
        /// service from the latest Init. Until then BeginBusyScope returns null, which a using
        /// statement accepts.
        /// </summary>
        private static ToolboxAutoCollapseService _autoCollapseSvc;

        public void HideMain()
        {
            _widget.Hide();
        }

        public void Init(Corel.Interop.VGCore.Application cdrApplication, string bridgeVersion)
        {
            // Logging is set up first so the Init messages below can be written.
            LoggerBootstrap.InitializeLogging();
            SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.Info, "Init start", SilverLog.Category.Main, 225);
            CdrApplication = cdrApplication;
            // Without an application the handle is zero, which leaves dialogs and the follow
            // service with no host window.
            IntPtr hostHwnd = cdrApplication != null
                ? (IntPtr)cdrApplication.AppWindow.Handle
                : IntPtr.Zero;
            HostWindowHandle = hostHwnd;
            PointsDialogController.Initialize();
            _widget = new CoraToolBoxView();
            // Invoke is synchronous, so the state machine and services exist on the widget's
            // thread before the pushes below are registered.
            _widget.Dispatcher.Invoke(new Action(() =>
            {
                _widget.HomeTab.SetHostWindowHandle(hostHwnd);
                _toolboxVisualStateMachine = new ToolboxVisualStateMachine(_widget);
                _autoCollapseSvc = new ToolboxAutoCollapseService(_widget);
                _widget.AutoCollapseService = _autoCollapseSvc;
                _hostFollowSvc = new HostWindowFollowService(_widget, hostHwnd);
            }));
            RegisterToolboxWindow(_widget);
            RegisterAboutWindow(hostHwnd);
            // The theme push carries a theme name: "dark" or a light palette family.
            RegisterPush(PushTheme, name => _widget.Dispatcher.Invoke(new Action(() =>
            {
                // The name "dark" in any case applies the dark theme. Otherwise a case-insensitive
                // CoraPalette member name, or a numeric string, which Enum.TryParse also accepts,
                // sets the family. Anything else is ignored.
                if (string.Equals(name, "dark", StringComparison.OrdinalIgnoreCase))
                    DrareriaShared.UI.Services.ThemeManager.Apply(DrareriaShared.UI.Services.DrareriaTheme.Dark);
                else if (Enum.TryParse(name, true, out DrareriaShared.UI.Services.CoraPalette family))
                    DrareriaShared.UI.Services.ThemeManager.SetFamily(family);
            })));
            // This replaces the toggle handler that RegisterToolboxWindow just registered, so the
            // toggle push goes through SwitchShow. SwitchShow positions the widget in the host
            // client area before showing it.
            RegisterPush(PushToolboxToggle, _ => SwitchShow());

            try
            {
                // The value is a one-field JSON object carrying the Hold version. Exceptions here
                // and when starting polling are swallowed so Init carries on.
                string pendingUrl = BuildHoldVersionText();
                if (!string.IsNullOrWhiteSpace(pendingUrl))
                    ArticleQueue.GetInstance().SetPendingUrl(pendingUrl);
            }
            catch { }

            try { ArticleQueue.GetInstance().StartPolling(); } catch { }

            // 底部通知窗口：owner = 主宿主 HWND
            _notificationWindow = new NotificationWindow();
            _notificationWindow.HostHandle = hostHwnd;
            // The window is shown synchronously on its dispatcher. It becomes the static
            // NotifyWindow but is not added to the per-handle registry.
            _notificationWindow.Dispatcher.Invoke(new Action(() => { _notificationWindow.Show(); }));

            // 通知窗口全局实例，供推送长消息时调用
            SetNotifyWindow(_notificationWindow);
            SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.Info, "Init ok", SilverLog.Category.Main, 292);
        }

        public void ReleaseHoldResources()
        {
            // Polling stops first. The services are then disposed on the widget's dispatcher, the
            // thread Init created them on, and each failure is swallowed so the others still run.
            try { ArticleQueue.GetInstance().StopPolling(); } catch { }
            // 释放工具箱相关服务
            _widget.Dispatcher.Invoke(new Action(() =>
            {
                try { _autoCollapseSvc?.Dispose(); } catch { }
                try { _hostFollowSvc?.Dispose(); } catch { }
                try { _toolboxVisualStateMachine?.Dispose(); } catch { }
            }));
            // 先关挂件再关通知窗口
            _widget.Close();
            _notificationWindow?.Close();
            BusyIndicator.Shutdown();
        }

        public void ShowMain()
        {
            // The widget is repositioned in the host client area each time it is shown.
            HostWindowBridge.PositionInHostClient(_widget);
            _widget.Show();
        }

        public void SwitchShow()
        {
            // Hidden and collapsed both count as not visible, so either state leads to ShowMain.
            if (_widget.Visibility == Visibility.Visible) HideMain();
            else ShowMain();
        }

        private static string BuildHoldVersionText()
        {
            // Produces text such as {"bridge":"<version>"} from Common.DrareriaVersion.Hold.
            return "{\"bridge\":\"" + Common.DrareriaVersion.Hold.ToString() + "\"}";
        }

        /// <summary>The theme name (as ThemeManager.CurrentName gives it) the shell's state reports while none was chosen.</summary>
        public const string DEFAULT_THEME_MODE = "teal";

        // ═══════════ 静态工具服务（由 Hold 在 Init 时注入）═══════════
        public static Corel.Interop.VGCore.Application CdrApplication { get; private set; }

        /// <summary>
        /// 工具箱门面服务。
        /// </summary>
        public static IDrareriaToolboxServices Services { get; set; }

        /// <summary>宿主日志等级。</summary>
        public static SilverUtil.Logging.LogLevel? LogLevel { get; set; }

        /// <summary>
        /// 开启一个"工具箱正忙"的临界区，防止工具箱被自动收起。
        /// </summary>
        internal static IDisposable BeginBusyScope()
            => _autoCollapseSvc?.BusyScope();

        private static IntPtr _hostWindowHandle;
        /// <summary>
        /// A plain static set during Init with no locking; later calls to Init overwrite it.
        /// </summary>
        public static IntPtr HostWindowHandle
        {
            get => _hostWindowHandle;
            set => _hostWindowHandle = value;
        }

        // 通知窗口单例
        private static NotificationWindow _notifyWindow;
        /// <summary>通知窗口单例。</summary>
        public static NotificationWindow NotifyWindow => _notifyWindow;

        public static void SetNotifyWindow(NotificationWindow window)
        {
            _notifyWindow = window;
        }

        /// <summary>
        /// 在 Hold 窗口底部显示吐司。
        /// <code>
        ///   AttachBridge.ShowToast(handle, "划线数据处理失败", ToastKind.Error, durationMs: 2600);
        /// </code>
        /// </summary>
        public static void ShowToast(
            IntPtr hostHandle,
            string message,
            DrareriaShared.UI.Controls.ToastKind kind,
            int durationMs = 3000)
        {
            // The toast is shown by ToastNotifier for the given host handle.
            ToastNotifier.ShowToast(hostHandle, message, kind, durationMs);
        }

        /// <summary>向后兼容重载：isError 布尔等价于 Error / Success。</summary>
        public static void ShowToast(
            IntPtr hostHandle,
            string message,
            bool isError,
            int durationMs = 3000)
        {
            // The boolean is passed straight through to the ToastNotifier overload that takes
            // isError.
            ToastNotifier.ShowToast(hostHandle, message, isError, durationMs);
        }

        // 按宿主句柄索引的通知窗口注册表
        private static readonly System.Collections.Generic.Dictionary<IntPtr, NotificationWindow>
            _notifyWindows = new System.Collections.Generic.Dictionary<IntPtr, NotificationWindow>();
        private static readonly object _notifyWindowsLock = new object();

        /// <summary>
        /// 按宿主窗口句柄注册通知窗口，并同步静态单例为最后注册的窗口。
        /// </summary>
        public static void RegisterNotifyWindow(IntPtr hostHandle, NotificationWindow window)
        {
            // A zero handle or null window is ignored. Registering the same handle again replaces
            // its window, and every registration also overwrites the static NotifyWindow.
            if (hostHandle == IntPtr.Zero || window == null) return;
            window.HostHandle = hostHandle;
            lock (_notifyWindowsLock)
            {
                _notifyWindows[hostHandle] = window;
                _notifyWindow = window;  // 静态单例同步为最后注册的
            }
        }

        /// <summary>
        /// 按宿主窗口句柄查找通知窗口。找不到则返回静态单例（兼容降级）。
        /// </summary>
        public static NotificationWindow FindNotifyWindow(IntPtr hostHandle)
        {
            lock (_notifyWindowsLock)
            {
                // Lookup goes by exact handle first, then falls back to the first entry the
                // dictionary enumerates, whose order Dictionary does not define. For example, with
                // only handle A registered, a lookup for B returns A's window.
                if (hostHandle != IntPtr.Zero && _notifyWindows.TryGetValue(hostHandle, out var win))
                    return win;
                // 兜底：指定句柄未命中时返回任意已注册的（避免完全无通知）
                foreach (var kv in _notifyWindows) return kv.Value;
            }
            // This line is reached only when the registry is empty. The result is then whatever
            // SetNotifyWindow last stored, or null.
            return _notifyWindow;
        }
    }
}
