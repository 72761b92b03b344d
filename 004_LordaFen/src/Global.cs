using System.IO;

/// <summary>Paths the plug-in window shares.</summary>
internal static class Global
{
    /// <summary>Where the downloaded bridge installer package is saved.</summary>
    public static string RealInstallName => Path.Combine(Path.GetTempPath(), "CorelVirtualBridgeInstall.zip");
}
