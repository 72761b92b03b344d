/*
 * Answers simple platform questions from Environment.OSVersion and checks for install markers in
 * the registry, treating any failure as a negative answer.
 */
using System;
using Microsoft.Win32;

/// <summary>
/// 操作系统与安装注册表标记的查询。
/// </summary>
internal static class PlatformRegistryInfo
{
    public static string GetInstallMarkerName()
    {
        return "InstallMarker";
    }

    /// <summary>是否为 Windows NT 6.0（Vista）及以上。</summary>
    public static bool IsWindowsVistaOrLater()
    {
        try
        {
            var os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT)
            {
                // Windows 7 reports version 6.1 and passes, while XP reports 5.1 and fails.
                return os.Version >= new Version(6, 0);
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>是否为 Windows 系列平台（Win32S / Win32Windows / Win32NT）。</summary>
    public static bool IsWindowsFamily()
    {
        try
        {
            var platform = Environment.OSVersion.Platform;
            return platform == PlatformID.Win32S
                || platform == PlatformID.Win32Windows
                || platform == PlatformID.Win32NT;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>本机存在安装标记，或当前用户标记等于给定值。</summary>
    public static bool HasRegistryMarker(string expected)
    {
        // Either marker is enough. A missing or non-string user value reads as null, so a null
        // expected value also matches when the user marker is absent.
        return ReadMachineMarker() != null || ReadUserMarker() == expected;
    }

    private static string ReadMachineMarker()
    {
        try
        {
            // This tries the native view of the program's HKLM key first, then the 32-bit
            // WOW6432Node view; the using statement accepts a null key.
            using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\LordaFen")
                ?? Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\LordaFen"))
            {
                return key?.GetValue("InstallDir") as string;
            }
        }
        catch
        {
            return null;
        }
    }

    private static string ReadUserMarker()
    {
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey("Software\\LordaFen"))
            {
                return key?.GetValue("Marker") as string;
            }
        }
        catch
        {
            return null;
        }
    }
}
