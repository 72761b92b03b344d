/*
 * Persists the converter settings model as indented JSON in a fixed file under the product root
 * folder, and restores it on load with fallbacks. Both save and load go through
 * GetSettingsConfigPath, which also tries to create the config folder and widen its access rights
 * on every call. Load uses the desktop as the output folder whenever the file is missing or the
 * stored folder no longer exists.
 */
using LordaFen.Common;
using LordaFen.Common.Models;
using Newtonsoft.Json;
using SilverInvokeCppLib.SilverLog;
using SilverUtil.SilverPathUtil;
using System;
using System.IO;

internal sealed class SettingsStore
{

    #region 保存配置页面所有设置
    public static void SaveSettings(CdrFileCvtSettingsModel settings)
    {
        var configPath = GetSettingsConfigPath();
        var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
        // Overwrites the whole file. I/O errors are not caught here and reach the caller.
        File.WriteAllText(configPath, json);
    }
    #endregion

    #region 读取设置配置文件，初始化所有设置
    public static CdrFileCvtSettingsModel LoadSettings()
    {
        var SilverRootPath = new SilverRootPath();
        var settings = new CdrFileCvtSettingsModel();
        var configPath = GetSettingsConfigPath();

        if (!File.Exists(configPath))
        {
            settings.SaveResFilePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            return settings;
        }

        try
        {
            // A JSON literal null deserializes to null, hence the fresh model. If reading or
            // parsing throws, the catch below logs it and the model built so far is returned.
            settings = JsonConvert.DeserializeObject<CdrFileCvtSettingsModel>(File.ReadAllText(configPath)) ?? new CdrFileCvtSettingsModel();

            if (!Directory.Exists(settings.SaveResFilePath))
            {
                settings.SaveResFilePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
        }
        catch (Exception ex)
        {
            SilverLog.WriteSystemLog(SilverLogLevel.Error, "CDR文件格式转换配置文件加载失败，文件路径：" + configPath + "，错误信息：" + ex.Message);
        }

        return settings;
    }
    #endregion

    #region 创建配置文件
    private static string GetSettingsConfigPath()
    {
        var SilverRootPath = new SilverRootPath();
        var configDir = Path.Combine(SilverRootPath.RootFolderPath, "Pluginconfig", "2025");
        var configPath =  Path.Combine(configDir, "LordaFenSettingsCommon2.json");
        SilverLog.WriteSystemLog(SilverLogLevel.Info, configPath);
        // Failures to create the folder or change its access are only logged. The path is returned
        // in every case, so a later read or write may still fail.
        if (!PathUtil.StkSilverMakeDir(configDir))
        {
            SilverLog.WriteSystemLog(SilverLogLevel.Error, "CDR文件格式转换配置文件\"" + configDir + "\"创建失败");
            return configPath;
        }
        else
        {
            if (!PathUtil.ChangePathFullAccessForUsers(configDir))
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Error, "CDR文件格式转换文件\"" + configDir + "\"修改权限失败");
                return configPath;
            }
            else
            {
                return configPath;
            }
        }
    }
    #endregion

}
