/*
 * Pure rules that map a semantic status string to a TaskRunState, decide which states are final,
 * and decide whether polling continues. TaskResultPolicy builds its progress and regenerate rules
 * on IsTerminal.
 */
namespace LordaFen.Common {
    using static StringTable;

    /// <summary>
    /// 任务轮询策略：按语义状态分类终态/进行中，并编码"是否应轮询"规则。
    /// 只编码协议事实，不读配置（配置值由调用方注入）。
    /// </summary>
    public static class TaskPollPolicy {
        /// <summary>
        /// 按 semantic_status 分类任务状态。
        /// 取 trim + ToLowerInvariant() 后的值比较；
        /// null、空白或未知值 → Pending。
        /// </summary>
        public static TaskRunState Classify(string semanticStatus) {
            if (string.IsNullOrWhiteSpace(semanticStatus)) {
                return TaskRunState.Pending;
            }
            // Eight known values are matched. Two map to Pending, one to Running, two to Failed,
            // one to Succeeded and two to Cancelled. Any other value is Pending, so an
            // unrecognised status keeps the task non-terminal.
            var status = semanticStatus.Trim().ToLowerInvariant();
            if (status == bgg(-533175682)) return TaskRunState.Pending;
            if (status == bgg(-533175704)) return TaskRunState.Running;
            if (status == bgg(-533175718)) return TaskRunState.Failed;
            if (status == bgg(-533175740)) return TaskRunState.Pending;
            if (status == bgg(-533175756)) return TaskRunState.Succeeded;
            if (status == bgg(-533175772)) return TaskRunState.Cancelled;
            if (status == bgg(-533175788)) return TaskRunState.Failed;
            if (status == bgg(-533175801)) return TaskRunState.Cancelled;
            return TaskRunState.Pending;
        }

        /// <summary>Succeeded / Failed / Cancelled 为终态；Pending、Running 为进行中。</summary>
        public static bool IsTerminal(TaskRunState state) {
            return state == TaskRunState.Succeeded
                || state == TaskRunState.Failed
                || state == TaskRunState.Cancelled;
        }

        /// <summary>
        /// 是否应轮询任务列表：页面当前展示时轮询；
        /// 页面离开时，仅在仍有监视任务时轮询。
        /// </summary>
        public static bool ShouldPoll(bool pageOpen, int watchedCount) {
            // Example: page closed with zero watched tasks gives false. Page closed with one
            // watched task gives true.
            return pageOpen || watchedCount > 0;
        }
    }
}
