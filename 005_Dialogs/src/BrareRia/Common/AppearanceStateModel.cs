using BrareRia.Common.Models;

/// <summary>
/// 设置页外观主题持久化模型。
/// </summary>
namespace BrareRia.Common
{
    /// <summary>
    /// 主页面外观主题状态模型。
    /// </summary>
    internal sealed class AppearanceStateModel
    {
        /// <summary>
        /// Starts as "Auto" until another value is set.
        /// </summary>
        public string Theme { get; set; } = "Auto";
    }
}
