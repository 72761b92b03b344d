/*
 * Pure checks that decide whether a result URL can be fetched and which result actions a view
 * offers. They combine the run state from TaskPollPolicy with the URL and flag inputs.
 * TaskResultItem is a plain role and URL pair.
 */
namespace LordaFen.Common {
    using System;
    using static StringTable;

    /// <summary>任务结果文件项（role 与 url）。</summary>
    public sealed class TaskResultItem {
        public string Role { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// 任务结果相关的协议判定策略。所有方法为纯判定，不做 I/O、不读配置。
    /// </summary>
    public static class TaskResultPolicy {
        /// <summary>URL 缺失或不可用时的提示文本。</summary>
        public const string UnreachableHint = "结果地址不可达";

        /// <summary>
        /// 判定结果 URL 是否可请求。满足全部条件才返回 true：
        /// 不为 null/空/纯空白；能解析为绝对 URI；scheme 是 http 或 https；
        /// 不是 loopback；host 不是被排除的地址。
        /// </summary>
        public static bool IsUsableUrl(string url) {
            if (string.IsNullOrWhiteSpace(url)) {
                return false;
            }
            Uri uri;
            // Only the trimmed text is parsed, and relative strings such as a bare path fail here.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) {
                return false;
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) {
                return false;
            }
            // IsLoopback rejects loopback addresses and the localhost name. One more host from bgg
            // is then rejected by exact match.
            if (uri.IsLoopback) {
                return false;
            }
            if (uri.Host == bgg(-533175568)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 轮询刷新结果记录时的写入口径：新值非空白则采纳；
        /// 否则返回 current 原值。
        /// </summary>
        public static string AdoptResultUrl(string current, string incoming) {
            // Example: current "a" with incoming "  " returns "a". Incoming "b" returns "b" as
            // given, untrimmed. A blank poll value never erases a known URL.
            if (!string.IsNullOrWhiteSpace(incoming)) {
                return incoming;
            }
            return current;
        }

        /// <summary>
        /// 是否显示"加载到画板"操作。必须同时满足任务已成功与结果地址可用。
        /// </summary>
        public static bool CanImport(TaskRunState state, string url) {
            // A succeeded task whose URL fails IsUsableUrl does not offer import.
            return state == TaskRunState.Succeeded
                && IsUsableUrl(url);
        }

        /// <summary>进度文本是否仍显示（任务落终态前持续提示）。</summary>
        public static bool ShowProgress(TaskRunState state) {
            return !TaskPollPolicy.IsTerminal(state);
        }

        /// <summary>
        /// 是否显示"重新生成"操作。必须同时满足：任务落终态、后端明确允许、
        /// 同任务未在飞。
        /// </summary>
        public static bool CanShowRegenerate(TaskRunState state, bool serverAllows, bool inFlight) {
            // Regenerate stays hidden while the task is pending or running, and while a regenerate
            // for the same task is in flight.
            return TaskPollPolicy.IsTerminal(state)
                && serverAllows
                && !inFlight;
        }
    }
}
