using System;
using System.IO;

/// <summary>
/// Paths and bitness of the CorelDRAW side of the bridge.
/// </summary>
internal static class CdrPathResolver
{
    /// <summary>
    /// "x64" or "x86" for the given spelling; versions before X6 (16) only run as 32-bit. A blank
    /// bitness stays blank.
    /// </summary>
    public static string NormalizeBitness(int cdrVersionMajor, string bitness)
    {
        if (cdrVersionMajor > 0 && cdrVersionMajor < 16)
        {
            return "x86";
        }

        if (string.IsNullOrWhiteSpace(bitness))
        {
            return string.Empty;
        }

        return bitness.IndexOf("64", StringComparison.Ordinal) >= 0 ? "x64" : "x86";
    }

    /// <summary>
    /// The full path of the document a token names, when that file exists; otherwise null.
    /// </summary>
    public static string Resolve(int pactsId, string token)
    {
        if (string.IsNullOrWhiteSpace(token) || !File.Exists(token))
        {
            return null;
        }

        return Path.GetFullPath(token);
    }

    /// <summary>
    /// True for an existing, non-empty .dxf file.
    /// </summary>
    public static bool IsValidDxf(string dxfPath, string cdrPath)
    {
        if (string.IsNullOrWhiteSpace(dxfPath) || !File.Exists(dxfPath))
        {
            return false;
        }

        return string.Equals(Path.GetExtension(dxfPath), ".dxf", StringComparison.OrdinalIgnoreCase)
            && new FileInfo(dxfPath).Length > 0;
    }
}
