using System.Collections.Generic;
using BrareRia.Common.Models;

/// <summary>
/// 批量转换窗口持久化模型。
/// </summary>
namespace BrareRia.Common
{
    /// <summary>
    /// 批量转换窗口状态模型。
    /// </summary>
    internal sealed class BatchExportStateModel
    {
        /// <summary>
        /// Never null on a new instance. It starts empty.
        /// </summary>
        public List<string> RecentDirectories { get; set; } = new List<string>();

        /// <summary>
        /// Zero on a new instance.
        /// </summary>
        public int NamingIntroVersion { get; set; }

        /// <summary>
        /// The saved naming formats, as the toolbox writes them; null on a new instance.
        /// </summary>
        public string NamingLibrary { get; set; }
    }
}
