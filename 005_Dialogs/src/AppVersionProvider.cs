using System;

/// <summary>
/// This program's version and version comparison.
/// </summary>
internal static class AppVersionProvider
{
    internal sealed class VersionInfo
    {
        public int VersionMajor { get; set; }

        public int VersionMinor { get; set; }

        public int VersionPatch { get; set; }

        /// <summary>
        /// "major.minor.patch", e.g. 1.0.118.
        /// </summary>
        public string GetVersionString()
        {
            return VersionMajor + "." + VersionMinor + "." + VersionPatch;
        }
    }

    /// <summary>
    /// The version of this program's assembly.
    /// </summary>
    public static VersionInfo GetLocalVersionInfo()
    {
        Version version = typeof(AppVersionProvider).Assembly.GetName().Version;
        return new VersionInfo
        {
            VersionMajor = version.Major,
            VersionMinor = version.Minor,
            VersionPatch = Math.Max(version.Build, 0)
        };
    }

    public static string GetLocalVersionString()
    {
        return GetLocalVersionInfo().GetVersionString();
    }

    /// <summary>
    /// Below, equal to or above zero as left is older than, the same as or newer than right.
    /// Version numbers compare by part; anything else by text, ignoring case; null is oldest.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        Version leftVersion;
        Version rightVersion;
        if (Version.TryParse(left, out leftVersion) && Version.TryParse(right, out rightVersion))
        {
            return leftVersion.CompareTo(rightVersion);
        }

        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }
}
