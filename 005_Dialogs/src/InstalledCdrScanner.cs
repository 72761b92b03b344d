/*
 * Reads the CorelDRAW installations reported by InstalledCdrInfo and builds a state record for
 * each. Each record says whether the payload file exists and whether the newest payload version
 * under the application's base directory is at least the running app version. That compatibility
 * is computed once per scan and combined with each install's file check. Two lookups by
 * installation name return the payload path or the executable path. A third pass collects matching
 * files from up to three folders per executable. All four methods catch failures, log a warning,
 * and return partial results or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrareRia.Common;
using SilverUtil.Models;
using SilverUtil.Logging;

/// <summary>检测本机已安装的 CorelDRAW 版本及插件状态</summary>
internal sealed class InstalledCdrScanner : ITextCodec
{
    /// <summary>
    /// On an exception, the states added before the failure are still returned, after a warning is
    /// logged.
    /// </summary>
    public List<ComponentInstallState> GetInstalledCdrs()
    {
        List<ComponentInstallState> result = new List<ComponentInstallState>();
        try
        {
            List<InstalledCdrInfo> installed = InstalledCdrInfo.GetAllInstalledInfo();
            string currentVersion = AppVersionProvider.GetLocalVersionString();
            string latestPayload = SilverUtil.SilverPathUtil.CpgLayout.GetLatestPayloadVersion(AppDomain.CurrentDomain.BaseDirectory);
            // A null payload makes every install incompatible. Otherwise the result rests on
            // CompareVersions(latest, current) >= 0.
            bool payloadCompatible = latestPayload != null && AppVersionProvider.CompareVersions(latestPayload, currentVersion) >= 0;
            foreach (InstalledCdrInfo info in installed)
            {
                // A resource string stands in for a missing name. Only the major version number is
                // recorded.
                ComponentInstallState state = new ComponentInstallState
                {
                    CdrName = info.CdrName ?? ResourceStrings.fqv(-1226106274),
                    CdrVersion = info.CdrVersionMajor.ToString(),
                    InstallPath = info.CorelDRWExePath,
                    CpgPath = info.GetCpgFilePath()
                };
                // File.Exists returns false for a null or empty path, so a missing payload path
                // counts as not installed.
                state.IsCpgInstalled = File.Exists(state.CpgPath);
                // Records the newest available payload version, not a version read from the
                // installed file.
                state.CpgVersion = latestPayload;
                // Both flags must be true. For example, a present file with a null payload version
                // gives false, and so does a missing file with a compatible payload.
                state.IsCpgCompatible = state.IsCpgInstalled & payloadCompatible;
                result.Add(state);
            }
            // Logs the total number of installs, how many are compatible, and how many have the
            // payload file present.
            LocalLogger.Info(ResourceStrings.fqv(-1226106288),
                string.Format(ResourceStrings.fqv(-1226106248), result.Count)
                + string.Format(ResourceStrings.fqv(-1226105921), result.Count(s => s.IsCpgCompatible))
                + string.Format(ResourceStrings.fqv(-1226105952), result.Count(s => s.IsCpgInstalled)),
                string.Empty, 0);
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226106288), ResourceStrings.fqv(-1226105912) + ex.Message, string.Empty, 0);
        }
        return result;
    }

    /// <summary>
    /// Builds an InstalledCdrInfo from the given name and returns its payload path. Construction or
    /// path errors give null.
    /// </summary>
    public string Encode(string cdrName)
    {
        try
        {
            InstalledCdrInfo info = new InstalledCdrInfo(cdrName);
            return info.GetCpgFilePath();
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226106288),
                ResourceStrings.fqv(-1226105881) + cdrName + ResourceStrings.fqv(-1226106103) + ex.Message, string.Empty, 0);
            return null;
        }
    }

    public string Decode(string cdrName)
    {
        try
        {
            // Picks the first install whose name matches with ordinal equality. It returns null
            // when none matches or the match has no executable path.
            return InstalledCdrInfo.GetAllInstalledInfo()
                .FirstOrDefault(info => info.CdrName == cdrName)?.CorelDRWExePath;
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226106288),
                ResourceStrings.fqv(-1226106049) + cdrName + ResourceStrings.fqv(-1226106103) + ex.Message, string.Empty, 0);
            return null;
        }
    }

    public List<string> FindPluginFiles()
    {
        List<string> result = new List<string>();
        try
        {
            foreach (InstalledCdrInfo info in InstalledCdrInfo.GetAllInstalledInfo())
            {
                // Entries without an executable path, a directory, or two parent levels are
                // skipped rather than failing the scan.
                if (string.IsNullOrEmpty(info.CorelDRWExePath)) continue;

                string exeDirectory = Path.GetDirectoryName(info.CorelDRWExePath);
                if (exeDirectory == null) continue;

                // The root is two levels above the executable's folder. For an executable in
                // A\B\C, the root is A.
                string rootDirectory = Directory.GetParent(exeDirectory)?.Parent?.FullName;
                if (rootDirectory == null) continue;

                // The candidates are one fixed subfolder under the executable's folder and the
                // same subfolder beneath two other folders under the root.
                string[] candidates = new string[]
                {
                    Path.Combine(exeDirectory, ResourceStrings.fqv(-1226106018)),
                    Path.Combine(rootDirectory, ResourceStrings.fqv(-1226106033), ResourceStrings.fqv(-1226106018)),
                    Path.Combine(rootDirectory, ResourceStrings.fqv(-1226106048), ResourceStrings.fqv(-1226106018))
                };
                foreach (string candidate in candidates)
                {
                    if (!Directory.Exists(candidate)) continue;
                    try
                    {
                        // A failure in one folder is ignored so the other folders are still
                        // scanned. Duplicates from installs that share folders are not removed.
                        result.AddRange(Directory.GetFiles(candidate, ResourceStrings.fqv(-1226106001)));
                    }
                    catch
                    {
                    }
                }
            }
            LocalLogger.Info(ResourceStrings.fqv(-1226106288),
                string.Format(ResourceStrings.fqv(-1226106013), result.Count), string.Empty, 0);
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226106288), ResourceStrings.fqv(-1226105670) + ex.Message, string.Empty, 0);
        }
        return result;
    }
}
