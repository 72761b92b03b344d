/*
 * Decides from an error code or message text, without any I/O, whether a failure means the user is
 * not logged in.
 */
using System;
using static StringTable;

namespace LordaFen.Common {
    /// <summary>
    /// 任务提交与删除失败的分流策略。
    ///
    /// 静态工具类型、只依赖 BCL、零 I/O、不捕获异常。输入仅为错误码与错误消息。
    /// 任何实际删除操作、提示展示、错误解析由调用方编排。
    /// </summary>
    public static class TaskSubmitPolicy {
        /// <summary>
        /// 判定失败场景是否属于"需要登录"的范畴：
        /// 1) 错误码为 <c>20001</c> 或 <c>502</c>；
        /// 2) 消息（转小写后）包含任一未登录标记文本。
        /// </summary>
        public static bool IsNotLoggedIn(int? code, string message) {
            if (code == 20001
                || code == 502) {
                return true;
            }
            // A null message counts as empty, and the message is lower-cased before the three bgg
            // markers are searched. A null code can therefore still match by text.
            var text = (message ?? string.Empty).ToLowerInvariant();
            return text.Contains(bgg(-533175582))
                || text.Contains(bgg(-533175597))
                || text.Contains(bgg(-533175588));
        }
    }
}
