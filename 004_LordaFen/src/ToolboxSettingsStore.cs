/*
 * Loads and saves the toolbox placement settings model as indented JSON with Newtonsoft.Json, in
 * settings.json under the Silver root's Drareria\Config folder. Both operations resolve the path
 * freshly, which also creates the folder and widens its permissions on each call. No exception
 * escapes: load reports errors as false, save only logs them, and failures of the logging itself
 * are swallowed too.
 */
using System;
using System.IO;
using LordaFen.Common.Models;
using Newtonsoft.Json;
using SilverInvokeCppLib.SilverLog;
using SilverUtil.SilverPathUtil;

/// <summary>
/// 工具箱面板位置设置的 JSON 文件读写。
/// 读取失败时返回 false，调用方应自行兜底为默认值。
/// </summary>
internal static class ToolboxSettingsStore
{
    /// <summary>
    /// 读取设置文件。失败时返回 false，调用方应自行兜底为默认值。
    /// </summary>
    public static bool LoadPlacementSettings(out ToolboxPlacementSettingsModel model)
    {
        model = null;
        var path = GetSettingsFilePath();
        // A missing file is a normal false result and writes no log entry.
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(path);
            model = JsonConvert.DeserializeObject<ToolboxPlacementSettingsModel>(json);
            // JSON that deserializes to null, such as the literal null, also returns false.
            return model != null;
        }
        catch (Exception ex)
        {
            try
            {
                SilverLog.WriteSystemLog(
                    SilverLogLevel.Error,
                    $"[ToolboxPlacementSettingsModel] 读取设置文件失败：{path}，原因：{ex.Message}",
                    nameof(ToolboxPlacementSettingsModel),
                    61);
            }
            catch
            {
            }

            // Reset so callers never receive a partly built model after a failure.
            model = null;
            return false;
        }
    }

    /// <summary>
    /// 写入设置文件。
    /// </summary>
    public static void SavePlacementSettings(ToolboxPlacementSettingsModel model)
    {
        if (model == null)
        {
            // A null model is ignored, and any existing file is left unchanged.
            return;
        }

        try
        {
            var path = GetSettingsFilePath();
            var json = JsonConvert.SerializeObject(model, Formatting.Indented);
            // Overwrites the whole file; a failure is logged and the caller gets no signal.
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            try
            {
                SilverLog.WriteSystemLog(
                    SilverLogLevel.Error,
                    $"[ToolboxPlacementSettingsModel] 保存设置文件失败：{ex.Message}",
                    nameof(ToolboxPlacementSettingsModel),
                    86);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// settings.json 路径 = Silver 根目录\Drareria\Config\settings.json。
    /// </summary>
    private static string GetSettingsFilePath()
    {
        var silverRootPath = new SilverRootPath();
        var moduleDir = Path.Combine(silverRootPath.RootFolderPath, "Drareria", "Config");
        var configPath = Path.Combine(moduleDir, "settings.json");

        if (!PathUtil.StkSilverMakeDir(moduleDir, null))
        {
            try
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Error, $"[ToolboxPlacementSettingsModel] 创建配置目录失败：{moduleDir}", nameof(ToolboxPlacementSettingsModel), 102);
            }
            catch
            {
            }

            // The path is still returned when the folder cannot be created, so the later read or
            // write fails and is handled by that method's catch.
            return configPath;
        }

        // A permission failure is only logged, and the path is still used.
        if (!PathUtil.ChangePathFullAccessForUsers(moduleDir))
        {
            try
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Error, $"[ToolboxPlacementSettingsModel] 授予配置目录权限失败：{moduleDir}", nameof(ToolboxPlacementSettingsModel), 112);
            }
            catch
            {
            }
        }

        return configPath;
    }
}
