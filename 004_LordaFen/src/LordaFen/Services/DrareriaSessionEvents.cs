using System;
using System.Threading;
using LordaFen.Bridge;

namespace LordaFen.Services
{
    /// <summary>
    /// Host 上登录会话相关跨页事件枢纽（US403-01 / TASK-403-01）。要求设备校验失败等入口统一经此广播，
    /// 避免各模块重复弹窗或各自发明事件名；挂载页在 OnLoaded / OnUnloaded 成对订阅即可。
    /// </summary>
    public static class DrareriaSessionEvents
    {
        /// <summary>Web: REQUEST_PROMPT_DIALOG；Host 内需展示 Prompt 设计弹层时触发（至多一个订阅方有效处理）。</summary>
        public static event EventHandler<PromptDialogPayload> PromptDialogRequested;

        /// <summary>设备被风控吊销、401 刷新失败等全局登录失效；须同时清本地会话短路后由订阅方回到登录页。</summary>
        public static event EventHandler LoginExpiredDetected;

        public static void RaisePromptDialog(PromptDialogPayload payload)
        {
            PromptDialogRequested?.Invoke(null, payload);
        }

        /// <summary>
        /// Starts at 0, so the first call always raises.
        /// </summary>
        private static long _lastLoginExpiredTicks;
        private static readonly TimeSpan LoginExpiredDedupWindow = TimeSpan.FromSeconds(5);

        /// <summary>
        /// 登录态失效广播（吊销 / 401 / 1010 等）。5 秒内仅触发一次，
        /// 避免 ApiDispatcher 与 PromptCommunityViewModel 会话桥在同一事件上并发 Handle 重复。
        /// </summary>
        public static void RaiseLoginExpired()
        {
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastLoginExpiredTicks);
            // A call within 5 s (50,000,000 ticks) of the last accepted one is dropped.
            if (now - last < LoginExpiredDedupWindow.Ticks) return;
            // When concurrent callers read the same last value, only the one whose exchange
            // succeeds raises the event. The others return without raising.
            if (Interlocked.CompareExchange(ref _lastLoginExpiredTicks, now, last) != last) return;
            LoginExpiredDetected?.Invoke(null, EventArgs.Empty);
        }
    }
}
