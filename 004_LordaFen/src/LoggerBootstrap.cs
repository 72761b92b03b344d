using LordaFen.Common;
using SilverUtil.Logging;

/// <summary>
/// Opens the plug-in's log when the host starts it: one line with the plug-in version, once per
/// process.
/// </summary>
internal static class LoggerBootstrap
{
    private static bool _initialized;

    public static void InitializeLogging()
    {
        if (_initialized)
        {
            return;
        }
        _initialized = true;
        LocalLogger.Info("LordaFen", "LordaFen " + DrareriaVersion.Hold + " started", string.Empty, 0);
    }
}
