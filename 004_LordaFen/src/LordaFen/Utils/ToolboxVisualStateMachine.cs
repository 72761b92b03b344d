/*
 * Drives a WPF toolbox window through four visual states (Normal, DragTranslucent, Collapsed,
 * CollapsedDrag) by setting its Opacity and IsHitTestVisible instead of hiding it. Each public
 * request method checks the current state and calls TransitionTo. TransitionTo stores the new
 * state, re-arms or stops the five-second drag timeout, applies the visuals for the target state
 * and then raises StateChanged with the old and new states. While in either collapsed state the
 * window stays Visible but transparent, and a native message hook, attached the first time Normal
 * or Collapsed visuals are applied, refuses mouse activation and passes hit tests through. A
 * Visibility observer maps real hides and shows onto Collapsed and Normal, and Dispose leaves the
 * window opaque, interactive and shown.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LordaFen.Common;
using SilverUtil.Logging;

namespace LordaFen.Utils
{
    /// <summary>
    /// 工具栏窗口视觉状态机 - 管理窗口透明度与可交互状态
    ///
    /// 工作机制：
    /// - 状态机管理视觉反馈（透明度、IsHitTestVisible、Visibility）
    /// - 折叠态下通过窗口消息钩子拒绝鼠标激活，并让命中测试穿透窗口
    /// - 拖拽态有超时兜底，超时后回退到对应的稳定态
    ///
    /// 状态与视觉反馈：
    /// ┌─────────────┬──────────────────┐
    /// │ 当前状态    │ 视觉反馈         │
    /// ├─────────────┼──────────────────┤
    /// │ Normal      │ 不透明           │
    /// │ DragT...    │ 半透明           │
    /// │ Collapsed   │ 完全透明         │
    /// │ CollapsedD..│ 完全透明         │
    /// └─────────────┴──────────────────┘
    ///
    /// 合法转换：
    /// Normal ←→ DragTranslucent
    /// Normal ←→ Collapsed ←→ CollapsedDrag
    /// CollapsedDrag → Normal
    /// </summary>
    public sealed class ToolboxVisualStateMachine : IDisposable
    {
        #region Constants

        // ==================== 常量 ====================

        /// <summary>
        /// 拖拽态的最大持续时间，超时后回退到稳定态
        /// </summary>
        private static readonly TimeSpan DragTimeoutMaximum = TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// Win32 codes used by OnNativeHook: a WM_MOUSEACTIVATE answered with MA_NOACTIVATEANDEAT
        /// neither activates the window nor delivers the click, and a WM_NCHITTEST answered with
        /// HTTRANSPARENT lets the hit pass to the window underneath.
        /// </summary>
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int WM_NCHITTEST = 0x0084;
        private const int MA_NOACTIVATEANDEAT = 4;
        private const int HTTRANSPARENT = -1;

        #endregion

        #region Dependencies

        // ==================== 依赖项 ====================

        private readonly Window toolboxWindow;

        /// <summary>
        /// 可见性变化观察者
        /// </summary>
        private readonly DependencyPropertyDescriptor visibilityObserver;

        /// <summary>
        /// 当前状态
        /// </summary>
        private ToolboxVisualState currentState = ToolboxVisualState.Normal;

        /// <summary>
        /// 窗口消息钩子是否已安装
        /// </summary>
        private bool hookAttached;

        /// <summary>
        /// 工具栏窗口句柄
        /// </summary>
        private IntPtr nativeWindowHandle;

        /// <summary>
        /// 状态机是否已释放
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// 拖拽超时兜底定时器
        /// </summary>
        private DispatcherTimer dragTimeoutTimer;

        #endregion
        #region Public Properties

        /// <summary>
        /// 状态变化事件
        /// </summary>
        public event Action<ToolboxVisualState, ToolboxVisualState> StateChanged;

        /// <summary>
        /// 当前状态
        /// </summary>
        public ToolboxVisualState CurrentState => currentState;

        /// <summary>
        /// 是否应显示指示器（仅折叠态）
        /// </summary>
        public bool ShouldShowIndicator => currentState == ToolboxVisualState.Collapsed;

        /// <summary>
        /// 窗口是否应该被视为"已隐藏"的状态
        /// </summary>
        public bool IsEffectivelyCollapsed
        {
            // Unlike ShouldShowIndicator, which is true only for Collapsed, this also counts
            // CollapsedDrag; it covers the same two states in which OnNativeHook intercepts
            // messages.
            get => currentState == ToolboxVisualState.Collapsed || currentState == ToolboxVisualState.CollapsedDrag;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="toolboxWindow">工具栏窗口</param>
        public ToolboxVisualStateMachine(Window toolboxWindow)
        {
            this.toolboxWindow = toolboxWindow ?? throw new ArgumentNullException(nameof(toolboxWindow));

            // The descriptor keeps this handler registered on the window until Dispose calls
            // RemoveValueChanged.
            visibilityObserver = DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(Window));
            visibilityObserver.AddValueChanged(this.toolboxWindow, OnWindowVisibilityDependencyChanged);

            LogWithTag(LogLevel.Info, $"[视觉状态机] 就绪（v3 焦点屏障视觉反馈），初始状态 = {currentState}");
        }

        #endregion

        #region Public State Transition Methods

        // ==================== 公开状态转换方法 ====================

        /// <summary>
        /// 以折叠态初始化（仅在正常态且未释放时生效）
        /// 直接设置透明并关闭交互，不播放动画
        /// </summary>
        public void InitializeCollapsed()
        {
            // Acts only from Normal, so a second call or a call after any transition does nothing.
            if (isDisposed || currentState != ToolboxVisualState.Normal) return;

            ToolboxVisualState oldState = currentState;
            currentState = ToolboxVisualState.Collapsed;

            LogWithTag(LogLevel.Info, "[视觉状态机] 初始化为折叠态");

            // Bypasses TransitionTo: the values are set directly with no fade animation and no
            // drag timer, and the hook is attached first so the transparent window already rejects
            // clicks.
            EnsureNativeHook();
            toolboxWindow.Opacity = 0;
            toolboxWindow.IsHitTestVisible = false;

            // StateChanged is still raised here, so subscribers see this start-up collapse like
            // any other transition.
            StateChanged?.Invoke(oldState, ToolboxVisualState.Collapsed);
        }

        /// <summary>
        /// 请求进入拖拽态
        /// 正常态 → 半透明拖拽态；折叠态 → 折叠拖拽态
        /// </summary>
        /// <returns>是否成功切换到拖拽态</returns>
        public bool RequestDragStart()
        {
            // Returns false if a drag state is already active, so a repeated start does not
            // restart the timeout; for example, Collapsed goes to CollapsedDrag and returns true,
            // and a second call returns false.
            switch (currentState)
            {
                case ToolboxVisualState.Normal:
                    TransitionTo(ToolboxVisualState.DragTranslucent);
                    return true;

                case ToolboxVisualState.Collapsed:
                    TransitionTo(ToolboxVisualState.CollapsedDrag);
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// 请求结束拖拽
        /// 如果结束通知丢失，拖拽超时定时器会兜底
        /// </summary>
        /// <returns>是否成功切换到非拖拽态</returns>
        public bool RequestDragEnd()
        {
            // Each drag state returns to the stable state it came from. If a drag state has
            // already been left, for example through the timeout, this returns false.
            switch (currentState)
            {
                case ToolboxVisualState.DragTranslucent:
                    TransitionTo(ToolboxVisualState.Normal);
                    return true;

                case ToolboxVisualState.CollapsedDrag:
                    TransitionTo(ToolboxVisualState.Collapsed);
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// 请求折叠（正常态 → 折叠态）
        /// </summary>
        /// <returns>是否成功切换到折叠态</returns>
        public bool RequestCollapse()
        {
            // Only Normal can collapse; a window in DragTranslucent must end the drag first.
            if (currentState == ToolboxVisualState.Normal)
            {
                TransitionTo(ToolboxVisualState.Collapsed);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 请求展开（折叠态/折叠拖拽态 → 正常态）
        /// </summary>
        /// <returns>是否成功展开</returns>
        public bool RequestExpand()
        {
            // Both collapsed states expand straight to Normal, so expanding during a collapsed
            // drag also ends that drag.
            ToolboxVisualState state = currentState;
            if (state == ToolboxVisualState.Collapsed || state == ToolboxVisualState.CollapsedDrag)
            {
                TransitionTo(ToolboxVisualState.Normal);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 通知窗口被外部隐藏
        /// 恢复窗口 Visibility，并以折叠态（完全透明）代替隐藏
        /// </summary>
        public void NotifyExternalHide()
        {
            // Setting Visible here fires the Visibility observer synchronously. If the state is
            // Collapsed or CollapsedDrag at that moment, the observer moves it to Normal before
            // the check below runs.
            if (toolboxWindow.Visibility != Visibility.Visible)
            {
                toolboxWindow.Visibility = Visibility.Visible;
            }

            // Any non-collapsed state ends up Collapsed, so the window stays shown but transparent
            // and click-through.
            if (currentState == ToolboxVisualState.Normal ||
                currentState == ToolboxVisualState.DragTranslucent)
            {
                TransitionTo(ToolboxVisualState.Collapsed);
            }
        }

        /// <summary>
        /// 请求外部显示（折叠态/折叠拖拽态 → 正常态）
        /// </summary>
        /// <returns>是否成功触发恢复流程</returns>
        public bool RequestExternalShow()
        {
            // Takes the same path as RequestExpand.
            if (currentState == ToolboxVisualState.Collapsed ||
                currentState == ToolboxVisualState.CollapsedDrag)
            {
                TransitionTo(ToolboxVisualState.Normal);
                return true;
            }
            return false;
        }

        #endregion

        #region Private Core Methods

        // ==================== 核心状态流转方法 ====================

        /// <summary>
        /// 通用状态流转方法
        /// 更新状态、管理拖拽超时定时器、应用视觉效果并通知订阅者
        /// </summary>
        /// <param name="newState">目标状态</param>
        private void TransitionTo(ToolboxVisualState newState)
        {
            // Re-entering the current state is a no-op and raises no event.
            if (isDisposed) return;
            if (newState == currentState) return;

            ToolboxVisualState oldState = currentState;
            currentState = newState;

            // Stopping on every transition and re-arming only for drag states means the timeout
            // counts from the most recent drag entry and is off in any stable state.
            StopDragTimeoutTimer();

            if (newState == ToolboxVisualState.DragTranslucent ||
                newState == ToolboxVisualState.CollapsedDrag)
            {
                StartDragTimeoutTimer(newState);
            }

            // Failures while applying visuals are swallowed so that currentState and the
            // StateChanged notification still go through.
            try
            {
                ApplyPostTransitionEffects(oldState, newState);
            }
            catch
            {
            }

            StateChanged?.Invoke(oldState, newState);
        }

        /// <summary>
        /// 转换后的反应式动作
        /// 所有动作都只更新视觉状态（透明度、Visibility）
        ///
        /// 各转移到当前状态的行为：
        /// - Normal: 确保窗口可见/不透明
        /// - DragTranslucent: 保持可见，设置透明度
        /// - Collapsed: 设置透明度为 0
        /// - CollapsedDrag: 保持完全透明
        /// </summary>
        private void ApplyPostTransitionEffects(
            ToolboxVisualState oldState,
            ToolboxVisualState newState)
        {
            // 停止上一个状态可能在进行的动画影响
            toolboxWindow.BeginAnimation(UIElement.OpacityProperty, null);

            // Normal and Collapsed also receive the previous state, because they animate only from
            // one specific predecessor.
            switch (newState)
            {
                case ToolboxVisualState.Normal:
                    ApplyNormalTransition(oldState);
                    break;

                case ToolboxVisualState.DragTranslucent:
                    ApplyDragTranslucentTransition();
                    break;

                case ToolboxVisualState.Collapsed:
                    ApplyCollapsedTransition(oldState);
                    break;

                case ToolboxVisualState.CollapsedDrag:
                    ApplyCollapsedDragTransition();
                    break;
            }
        }

        /// <summary>
        /// 进入正常态
        /// 确保窗口可见且不透明
        /// </summary>
        private void ApplyNormalTransition(ToolboxVisualState fromState)
        {
            // Attaches the hook here too, so a window that reaches Normal without ever having been
            // collapsed still gets it.
            EnsureNativeHook();

            // Re-enables input that the drag and collapsed states switch off.
            toolboxWindow.IsHitTestVisible = true;

            // Fades only from DragTranslucent, starting at 0.15 to match
            // ApplyDragTranslucentTransition and reaching 1.0 over 180 ms. From either collapsed
            // state the window becomes opaque at once.
            if (fromState == ToolboxVisualState.DragTranslucent)
            {
                DoubleAnimation toNormalAnim = new()
                {
                    From = 0.15,
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(180),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.HoldEnd
                };
                // The local value is set to 1 before the animation starts, so opacity stays 1
                // after the animation is later cleared with BeginAnimation(null).
                toolboxWindow.Opacity = 1;
                toolboxWindow.BeginAnimation(UIElement.OpacityProperty, toNormalAnim);
            }
            else
            {
                toolboxWindow.Opacity = 1;
            }

            // If the window was hidden, setting Visible fires the observer, but the state is
            // already Normal, so no further transition follows.
            if (toolboxWindow.Visibility != Visibility.Visible)
            {
                toolboxWindow.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 进入拖拽半透明态
        /// 即时降低透明度提供拖拽反馈
        /// </summary>
        private void ApplyDragTranslucentTransition()
        {
            // Hit testing is off while dragging, and this 0.15 is the value the fade back to
            // Normal starts from.
            toolboxWindow.Opacity = 0.15;
            toolboxWindow.IsHitTestVisible = false;
        }

        /// <summary>
        /// 进入折叠态
        /// 设置透明度为 0 并关闭交互，从正常态进入时播放淡出动画
        /// </summary>
        private void ApplyCollapsedTransition(ToolboxVisualState fromState)
        {
            // Collapsed visuals rely on the hook being attached, because without it the
            // transparent window would still take clicks.
            EnsureNativeHook();

            toolboxWindow.IsHitTestVisible = false;

            // Only Normal → Collapsed fades out, over 120 ms from 1 to 0. From DragTranslucent or
            // CollapsedDrag the window is already at or near 0 and is set directly.
            if (fromState == ToolboxVisualState.Normal)
            {
                // The base value is set to 0 first, so opacity stays 0 after the animation ends or
                // is removed.
                toolboxWindow.Opacity = 0;
                DoubleAnimation opacityAnim = new()
                {
                    From = 1.0,
                    To = 0.0,
                    Duration = TimeSpan.FromMilliseconds(120),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
                    FillBehavior = FillBehavior.HoldEnd
                };
                toolboxWindow.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
            }
            else
            {
                toolboxWindow.Opacity = 0;
            }
        }

        /// <summary>
        /// 进入折叠拖拽态
        /// 保持隐藏，等待拖拽完成后恢复折叠态
        /// </summary>
        private void ApplyCollapsedDragTransition()
        {
            // Entered only from Collapsed, so this just keeps the window transparent and
            // non-interactive until the drag ends or times out.
            toolboxWindow.Opacity = 0;
            toolboxWindow.IsHitTestVisible = false;
        }

        #endregion

        #region Private Timer / Observer Methods

        // ==================== 私有定时器和观察者方法 ====================

        /// <summary>
        /// 启动拖拽超时兜底定时器
        /// 防止拖拽结束通知丢失导致无限期卡在拖拽态
        /// </summary>
        /// <param name="dragState">当前处于哪个拖拽态</param>
        private void StartDragTimeoutTimer(ToolboxVisualState dragState)
        {
            if (dragTimeoutTimer == null)
            {
                // Created lazily on the first drag, bound to the window's Dispatcher at Send
                // priority, and reused afterwards.
                dragTimeoutTimer = new DispatcherTimer(DragTimeoutMaximum, DispatcherPriority.Send, OnDragTimeout, toolboxWindow.Dispatcher);
            }
            else
            {
                // Stopping and resetting the interval restarts a full five-second countdown.
                dragTimeoutTimer.Stop();
                dragTimeoutTimer.Interval = DragTimeoutMaximum;
            }
            // Tag records which drag state armed the timer.
            dragTimeoutTimer.Tag = dragState;
            dragTimeoutTimer.Start();
        }

        /// <summary>
        /// 停止拖拽超时定时器
        /// </summary>
        private void StopDragTimeoutTimer()
        {
            // Does nothing if no drag has ever started or the timer is already stopped.
            if (dragTimeoutTimer != null && dragTimeoutTimer.IsEnabled)
            {
                dragTimeoutTimer.Stop();
            }
        }

        /// <summary>
        /// 可见性变化回调
        /// 窗口变为可见时从折叠态恢复正常态；窗口被隐藏时进入折叠态
        /// </summary>
        private void OnWindowVisibilityDependencyChanged(object sender, EventArgs e)
        {
            if (isDisposed) return;

            // A show returns a collapsed state to Normal. A hide (Hidden or Collapsed) turns
            // Normal or DragTranslucent into Collapsed but leaves the window hidden;
            // NotifyExternalHide is the path that makes it Visible again.
            if (toolboxWindow.Visibility == Visibility.Visible)
            {
                if (currentState == ToolboxVisualState.Collapsed ||
                    currentState == ToolboxVisualState.CollapsedDrag)
                {
                    TransitionTo(ToolboxVisualState.Normal);
                }
            }
            else
            {
                if (currentState == ToolboxVisualState.Normal ||
                    currentState == ToolboxVisualState.DragTranslucent)
                {
                    TransitionTo(ToolboxVisualState.Collapsed);
                }
            }
        }

        #endregion

        #region Event Handlers

        // ==================== 事件响应方法 ====================

        /// <summary>
        /// 拖拽超时定时器回调
        /// 强制回退到稳定态
        /// </summary>
        private void OnDragTimeout(object sender, EventArgs e)
        {
            if (isDisposed) return;

            LogWithTag(LogLevel.Warn, $"[视觉状态机] 拖拽超时（{DragTimeoutMaximum.TotalSeconds}s 未结束），强制回退稳定态，当前={currentState}");

            // Stops the repeating DispatcherTimer so it does not fire again every five seconds
            // while the fallback runs.
            StopDragTimeoutTimer();

            // Example: a drag starts from Normal and no RequestDragEnd arrives within 5 s, so the
            // state falls back to Normal. Any other state is left unchanged.
            switch (currentState)
            {
                case ToolboxVisualState.DragTranslucent:
                    LogWithTag(LogLevel.Warn, "[视觉状态机] 拖拽超时 → 回退为正常态（保留拖拽上下文）");
                    TransitionTo(ToolboxVisualState.Normal);
                    break;

                case ToolboxVisualState.CollapsedDrag:
                    LogWithTag(LogLevel.Warn, "[视觉状态机] 拖拽超时 → 回退为折叠态");
                    TransitionTo(ToolboxVisualState.Collapsed);
                    break;
            }
        }

        #endregion

        #region HwndSource Hook

        // ==================== HwndSource 窗口消息处理 ====================

        /// <summary>
        /// 安装窗口消息钩子（仅安装一次）
        /// </summary>
        private void EnsureNativeHook()
        {
            // hookAttached is set whether or not an HwndSource is found, so this body runs at most
            // once.
            if (hookAttached) return;

            // EnsureHandle creates the HWND even before the window is first shown, so the hook can
            // be attached during InitializeCollapsed.
            nativeWindowHandle = new WindowInteropHelper(toolboxWindow).EnsureHandle();
            HwndSource.FromHwnd(nativeWindowHandle)?.AddHook(OnNativeHook);
            hookAttached = true;
        }

        /// <summary>
        /// 处理 WM_MOUSEACTIVATE / WM_NCHITTEST，折叠态下阻止窗口激活
        ///
        /// 折叠态下工具栏窗口仍然存在（Visibility=Visible，Opacity=0）。
        /// 此时鼠标激活被拒绝并吞掉，命中测试返回透明，使点击穿透到下层窗口。
        /// </summary>
        private IntPtr OnNativeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Outside the collapsed states every message is left unhandled, so the window behaves
            // normally.
            if (currentState != ToolboxVisualState.Collapsed &&
                currentState != ToolboxVisualState.CollapsedDrag)
            {
                return IntPtr.Zero;
            }

            if (msg == WM_MOUSEACTIVATE)
            {
                handled = true;
                return new IntPtr(MA_NOACTIVATEANDEAT);
            }

            if (msg == WM_NCHITTEST)
            {
                handled = true;
                return new IntPtr(HTTRANSPARENT);
            }

            return IntPtr.Zero;
        }

        #endregion

        #region IDisposable

        // ==================== IDisposable 实现 ====================

        public void Dispose()
        {
            // Repeated calls do nothing, and the isDisposed flag also makes the timer callback,
            // the observer and TransitionTo return early from now on.
            if (isDisposed) return;
            isDisposed = true;

            LogWithTag(LogLevel.Info, "[视觉状态机] 释放资源");

            StopDragTimeoutTimer();

            // The observer is removed before the window is shown below, so that Show does not
            // reach the state machine.
            visibilityObserver.RemoveValueChanged(toolboxWindow, OnWindowVisibilityDependencyChanged);
            // Clearing the animation lets the local values set next take effect immediately.
            toolboxWindow.BeginAnimation(UIElement.OpacityProperty, null);

            toolboxWindow.Opacity = 1;
            toolboxWindow.IsHitTestVisible = true;
            // The handle is non-zero only if EnsureNativeHook has run.
            if (nativeWindowHandle != IntPtr.Zero)
            {
                HwndSource.FromHwnd(nativeWindowHandle)?.RemoveHook(OnNativeHook);
            }

            // Ensures a window hidden from outside is shown again; any exception from Show is
            // ignored.
            if (toolboxWindow.Visibility != Visibility.Visible)
            {
                try
                {
                    toolboxWindow.Show();
                }
                catch
                {
                }
            }
        }

        #endregion

        #region Logging

        // ==================== 日志 ====================

        /// <summary>
        /// 带日志级别的 LocalLogger 写入
        /// </summary>
        private static void LogWithTag(LogLevel logLevel, string message, params object[] args)
        {
            try
            {
                // The message is passed through string.Format with args, and any logging failure
                // is swallowed so it cannot interrupt a transition.
                LocalLogger.Write("LordaFen", "[默认] " + string.Format(message, args), logLevel, string.Empty);
            }
            catch
            {
            }
        }

        #endregion
    }
}
