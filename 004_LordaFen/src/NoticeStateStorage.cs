/*
 * Persists a per-user NoticeStateModel as an indented JSON file named after the user id, inside
 * the ToolboxInfo/UserNoticeState folder under the Silver root path. LoadNoticeState and
 * SaveNoticeState both get the file path from GetNoticeStateFilePath. That method also tries to
 * create the directory and widen its access on every call. Failures are logged and swallowed:
 * loading falls back to a new default model and saving does nothing, so callers never receive an
 * exception.
 */
using System;
using System.IO;
using LordaFen.Common.Models;
using Newtonsoft.Json;
using SilverInvokeCppLib.SilverLog;
using SilverUtil.SilverPathUtil;

internal static class NoticeStateStorage
{
    public static NoticeStateModel LoadNoticeState(string userUuid)
    {
        // A blank id cannot name a file, so a default model is returned without touching the disk.
        if (string.IsNullOrWhiteSpace(userUuid))
        {
            return new NoticeStateModel();
        }

        try
        {
            string filePath = GetNoticeStateFilePath(userUuid);
            if (!File.Exists(filePath))
            {
                return new NoticeStateModel();
            }

            string json = File.ReadAllText(filePath);
            // JSON text of null or an empty file deserializes to null, and the fallback keeps the
            // returned model non-null.
            NoticeStateModel jsonContent = JsonConvert.DeserializeObject<NoticeStateModel>(json) ?? new NoticeStateModel();
            return jsonContent;
        }
        catch (Exception ex)
        {
            // The log call is wrapped so that a failing logger cannot escape and replace the
            // default return.
            try
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Error, $"加载通知状态失败: userUuid={userUuid}, error={ex.Message}", "NoticeStateStore", 44);
            }
            catch { }

            return new NoticeStateModel();
        }
    }

    public static void SaveNoticeState(string userUuid, NoticeStateModel state)
    {
        // A missing id or state turns the save into a silent no-op, so no empty or misnamed file
        // is written.
        if (string.IsNullOrWhiteSpace(userUuid) || state == null)
        {
            return;
        }

        try
        {
            string filePath = GetNoticeStateFilePath(userUuid);
            string json = JsonConvert.SerializeObject(state, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }
        catch (Exception ex)
        {
            try
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Error, $"保存通知状态失败: userUuid={userUuid}, error={ex.Message}", "NoticeStateStore", 70);
            }
            catch { }
        }
    }

    private static string GetNoticeStateFilePath(string userUuid)
    {
        var root = new SilverRootPath();
        string toolboxDir = Path.Combine(root.RootFolderPath, "ToolboxInfo", "UserNoticeState");
        string filePath = Path.Combine(toolboxDir, userUuid + ".json");

        // If directory creation or the permission change fails, the path is still returned, so the
        // later read or write may throw and land in the caller's catch.
        if (!PathUtil.StkSilverMakeDir(toolboxDir, null))
        {
            try
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Error, $"创建通知状态目录失败: {toolboxDir}", "NoticeStateStore", 87);
            }
            catch { }
            return filePath; // 返回路径但可能文件不存在
        }

        if (!PathUtil.ChangePathFullAccessForUsers(toolboxDir))
        {
            try
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Error, $"设置通知状态目录权限失败: {toolboxDir}", "NoticeStateStore", 98);
            }
            catch { }
            return filePath; // 返回路径但可能文件不存在
        }

        return filePath;
    }
}
