/*
 * Adds the "印宝:" prefix to each message and writes it to both the SilverLog system log and
 * LocalLogger under the "LordaFen" source. The four public methods differ only in the level they
 * pass.
 */
using LordaFen.Common;
using SilverInvokeCppLib.SilverLog;
using SilverUtil.Logging;

/// <summary>
/// 印宝插件统一日志封装，同时输出到 SilverLog 和 LocalLogger。
/// </summary>
internal static class CoraLogger
{
    /// <summary>记录普通信息日志。</summary>
    public static void LogInfo(string msg) => Log(SilverLogLevel.Info, msg);

    /// <summary>记录调试日志。</summary>
    public static void LogDebug(string msg) => Log(SilverLogLevel.Debug, msg);

    /// <summary>记录警告日志。</summary>
    public static void LogWarning(string msg) => Log(SilverLogLevel.warn, msg);

    /// <summary>记录错误日志。</summary>
    public static void LogError(string msg) => Log(SilverLogLevel.Error, msg);

    private static void Log(SilverLogLevel level, string msg)
    {
        // The prefix is added once, so both log sinks receive exactly the same text.
        string coreMsg = "印宝:" + msg;

        SilverLog.WriteSystemLog(level, coreMsg,
            "VY_PluginMain.cs", 21);
        LocalLogger.Write("LordaFen", coreMsg, LogLevel.Info, string.Empty, 0);
    }
}
