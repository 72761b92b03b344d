using BrareRia.Common.Models;

/// <summary>
/// 确认退出框持久化模型。
/// </summary>
namespace BrareRia.Common
{
    /// <summary>
    /// 退出提醒与退出偏好状态模型。
    /// </summary>
    internal sealed class ExitWarningStateModel
    {
        /// <summary>
        /// False by default, so the warning is not suppressed until set.
        /// </summary>
        public bool SuppressExitWarning { get; set; }
    }
}
