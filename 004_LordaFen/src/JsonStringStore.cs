/*
 * Keeps a flat string-to-string settings map in size.json under the Silver root's
 * Designer/SizeSettings folder. The file is read once, on the first GetValue or SetValue, and
 * later reads are served from memory; each accepted SetValue rewrites the whole file. Reads and
 * writes of the map go through _fileLock.
 */
using System;
using System.IO;
using SilverUtil.SilverPathUtil;
using Newtonsoft.Json;
using System.Collections.Generic;

/// <summary>
/// 尺寸设置持久化工具类
/// </summary>
internal static class JsonStringStore
{
    /// <summary>
    /// Null until EnsureLoaded runs; never null afterwards, because a missing or unreadable file is
    /// replaced with an empty map.
    /// </summary>
    private static Dictionary<string, string> _settings;
    private static bool _isLoaded = false;
    private static readonly object _fileLock = new object();

    /// <summary>
    /// 读取指定键的值
    /// </summary>
    public static string GetValue(string key)
    {
        EnsureLoaded();
        lock (_fileLock)
        {
            return _settings.TryGetValue(key, out var value) ? value : null;
        }
    }

    /// <summary>
    /// 写入键值对
    /// </summary>
    public static void SetValue(string key, string value)
    {
        // Blank keys and blank values are dropped silently, so an entry can be overwritten but
        // never cleared through this method.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            return;

        EnsureLoaded();
        lock (_fileLock)
        {
            _settings[key] = value;
            // Saving inside the lock keeps file writes in update order. If the write fails, the
            // new value still stays in memory.
            SaveSettings();
        }
    }

    /// <summary>
    /// 确保配置已加载
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_isLoaded)
            return;

        lock (_fileLock)
        {
            // Checked again inside the lock so two threads passing the first check load the file
            // only once.
            if (_isLoaded)
                return;

            _settings = LoadSettings() ?? new Dictionary<string, string>();
            _isLoaded = true;
        }
    }

    /// <summary>
    /// 获取配置文件路径
    /// </summary>
    private static string GetSettingsFilePath()
    {
        var silverRootPath = new SilverRootPath();
        var designerDirectory = Path.Combine(silverRootPath.RootFolderPath, "Designer", "SizeSettings");
        // Runs on every load and save, creating the folder and widening its access rights each
        // time.
        PathUtil.StkSilverMakeDir(designerDirectory);
        PathUtil.ChangePathFullAccessForUsers(designerDirectory);
        return Path.Combine(designerDirectory, "size.json");
    }

    /// <summary>
    /// 从文件加载配置
    /// </summary>
    private static Dictionary<string, string> LoadSettings()
    {
        string filePath = GetSettingsFilePath();
        if (!File.Exists(filePath))
            return null;

        try
        {
            string json = File.ReadAllText(filePath);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
        }
        catch (Exception ex)
        {
            try
            {
                SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.warn,
                    "读取配置文件失败: " + filePath + ", " + ex.Message, "JsonStringStore", 74);
            }
            catch { }
            // A corrupt file is logged and treated like a missing one; the next SetValue then
            // overwrites it with only the keys set since.
            return null;
        }
    }

    /// <summary>
    /// 保存配置到文件
    /// </summary>
    private static void SaveSettings()
    {
        try
        {
            string filePath = GetSettingsFilePath();
            string json = JsonConvert.SerializeObject(_settings, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }
        catch (Exception ex)
        {
            try
            {
                SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.Error,
                    "保存配置文件失败: " + ex.Message, "JsonStringStore", 94);
            }
            catch { }
        }
    }
}
