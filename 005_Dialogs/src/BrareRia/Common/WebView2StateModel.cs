using System;

/// <summary>
/// WebView2 运行时安装状态持久化模型。
/// </summary>
namespace BrareRia.Common
{
    /// <summary>
    /// The WebView2 runtime install attempts across sessions.
    /// </summary>
    internal sealed class WebView2StateModel
    {
        public DateTime? InstallConfirmedUtc { get; set; }

        public DateTime? LastInstallFailureUtc { get; set; }

        public int ConsecutiveFailureCount { get; set; }

        public string LastFailureReason { get; set; }

        public int? LastWingetExitCode { get; set; }

        public string LastWingetOutput { get; set; }
    }
}
