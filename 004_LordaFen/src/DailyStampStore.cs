/*
 * Remembers, per integer id, the local date on which it was last stamped, so callers can tell
 * whether an id was already stamped today. Both public methods first load the JSON file once into
 * a shared dictionary, then read or write that dictionary under syncRoot. Stamp then copies the
 * dictionary and writes the copy back to the file. Dates are stored as yyyyMMdd strings, and only
 * the last stamp per id is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using SilverInvokeCppLib.SilverLog;
using SilverUtil.SilverPathUtil;

/// <summary>
/// 按编号记录“今天是否已标记”，持久化到本地 JSON 文件。
/// </summary>
internal static class DailyStampStore
{
    private static readonly object syncRoot = new object();
    /// <summary>
    /// Maps each id to the yyyyMMdd date of its last stamp; it is set by EnsureLoaded and guarded
    /// by syncRoot.
    /// </summary>
    private static Dictionary<int, string> stamps;
    private static bool isLoaded;

    /// <summary>该编号今天是否已标记。</summary>
    public static bool WasStampedToday(int id)
    {
        EnsureLoaded();
        lock (syncRoot)
        {
            if (stamps == null)
            {
                return false;
            }

            // This is plain string equality on the local date, so an id stamped on any earlier day
            // holds a different yyyyMMdd string and reads as not stamped.
            var today = DateTime.Now.ToString("yyyyMMdd");
            return stamps.TryGetValue(id, out var stamp) && string.Equals(stamp, today, StringComparison.Ordinal);
        }
    }

    /// <summary>把该编号标记为今天，并写回文件。</summary>
    public static void Stamp(int id)
    {
        EnsureLoaded();
        lock (syncRoot)
        {
            if (stamps == null)
            {
                stamps = new Dictionary<int, string>();
            }

            var today = DateTime.Now.ToString("yyyyMMdd");
            // This overwrites any older date, so the file never holds more than one entry per id.
            stamps[id] = today;
        }

        // Save is called outside the lock because it takes its own copy under the lock.
        Save();
    }

    private static void EnsureLoaded()
    {
        if (isLoaded)
        {
            return;
        }

        lock (syncRoot)
        {
            // The flag is checked again inside the lock so that two first callers do not both read
            // the file.
            if (isLoaded)
            {
                return;
            }

            stamps = Load();
            isLoaded = true;
        }
    }

    private static Dictionary<int, string> Load()
    {
        var path = GetStoreFilePath();
        if (!File.Exists(path))
        {
            return new Dictionary<int, string>();
        }

        try
        {
            // A file holding JSON null deserializes to null, which is mapped to an empty
            // dictionary.
            return JsonConvert.DeserializeObject<Dictionary<int, string>>(File.ReadAllText(path)) ?? new Dictionary<int, string>();
        }
        catch (Exception ex)
        {
            try
            {
                SilverLog.WriteSystemLog(SilverLogLevel.warn, "读取每日标记失败：" + path + "，" + ex.Message, "DailyStampStore", 83);
            }
            catch
            {
            }

            // An unreadable or invalid file starts an empty store, and the next Save overwrites
            // the file with only the entries held in memory.
            return new Dictionary<int, string>();
        }
    }

    private static void Save()
    {
        Dictionary<int, string> snapshot;
        lock (syncRoot)
        {
            if (stamps == null)
            {
                return;
            }

            // The copy is taken under the lock so that serializing and writing the file run
            // without holding it.
            snapshot = new Dictionary<int, string>(stamps);
        }

        try
        {
            var path = GetStoreFilePath();
            var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            try
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Error, "保存每日标记失败：" + ex.Message, "DailyStampStore", 111);
            }
            catch
            {
            }
        }
    }

    private static string GetStoreFilePath()
    {
        var rootPath = new SilverRootPath();
        var folder = Path.Combine(rootPath.RootFolderPath, "data", "stamps");
        // This runs on every load and save: it makes sure data/stamps exists under the root folder
        // and opens its access to users before the file path is used.
        PathUtil.StkSilverMakeDir(folder, null);
        PathUtil.ChangePathFullAccessForUsers(folder);
        return Path.Combine(folder, "daily_stamps.json");
    }
}
