using System;
using System.IO;
using SilverUtil.SilverPathUtil;

/// <summary>
/// The folders a registering CorelDRAW add-in is told: where this program's files lie and the
/// suite's root folder.
/// </summary>
internal static class InstallLocator
{
    /// <summary>
    /// A hint naming an existing folder wins; otherwise the folder this program runs from.
    /// </summary>
    public static string ResolveInstallRoot(string rootHint)
    {
        if (!string.IsNullOrWhiteSpace(rootHint) && Directory.Exists(rootHint))
        {
            return rootHint;
        }

        return AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>
    /// The suite's root folder (registry RootPath, else %LOCALAPPDATA%\Drareria).
    /// </summary>
    public static string GetDefaultRootFolder()
    {
        return new SilverRootPath().RootFolderPath;
    }
}
