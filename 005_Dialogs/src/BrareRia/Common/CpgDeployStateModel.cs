using BrareRia.Common.Models;

/// <summary>
/// CPG 字体下载故障保护跨会话状态模型。
/// </summary>
namespace BrareRia.Common
{
    /// <summary>
    /// 统计 CPG 字体下载连续失败次数的跨会话状态。
    /// </summary>
    internal sealed class CpgDeployStateModel
    {
        /// <summary>
        /// Zero on a new instance.
        /// </summary>
        public int ConsecutiveFailureCount { get; set; }
    }
}
