/*
 * Decides whether a path names a supported resource file, using only its final extension.
 */
using System;
using System.IO;
using System.Linq;

/// <summary>
/// 判断文件扩展名是否属于支持的资源文件
/// </summary>
internal static class SupportedFileFilter
{

    private static readonly string[] SUPPORTED_RESOURCE_EXTENSIONS = new[]
    {
        ".dll", ".png", ".dat", ".ttf", ".cdr"
    };
    internal static bool IsSupportedFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Only the last extension counts, compared case-insensitively: "a.PNG" passes, while
        // "a.png.bak" and "a" fail.
        var ext = Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext)
               && SUPPORTED_RESOURCE_EXTENSIONS.Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
    }
}
