/*
 * Turns the current shared state object into a response of the form {"ok": true, "data": {...}}
 * with a fixed set of keys. When the services or the state are null, every key still appears with
 * a fallback value, so the data always has the same shape. Any exception turns the result into
 * {"ok": false, "error": {"message": ...}} instead.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

internal static class StateSnapshotBuilder
{
    public static Newtonsoft.Json.Linq.JObject BuildStatePayload()
    {
        try
        {
            // param is null when either Services or State is null. In that case booleans become
            // false and lists become empty arrays. The naming library becomes an empty string, the
            // intro version 0 and the mute date JSON null, and theme and backdrop fall back to
            // their defaults.
            var param = LordaFen.AttachBridge.Services?.State;
            return new Newtonsoft.Json.Linq.JObject
            {
                ["ok"] = true,
                ["data"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["IsToolboxPinned"] = param != null && param.IsToolboxPinned,
                    ["FavoriteFonts"] = Newtonsoft.Json.Linq.JArray.FromObject(param?.FavoriteFonts ?? new List<string>()),
                    ["BatchExportRecentDirectories"] = Newtonsoft.Json.Linq.JArray.FromObject(param?.BatchExportRecentDirectories ?? new List<string>()),
                    ["BatchExportNamingLibrary"] = param?.BatchExportNamingLibrary ?? string.Empty,
                    ["BatchExportNamingIntroVersion"] = param?.BatchExportNamingIntroVersion ?? 0,
                    ["IsOpenHighVersionNoticeShown"] = param != null && param.IsOpenHighVersionNoticeShown,
                    ["LargeImageEditNoticeMutedUntilUtc"] = param?.LargeImageEditNoticeMutedUntilUtc is DateTime mutedUntilUtc
                        ? new Newtonsoft.Json.Linq.JValue(mutedUntilUtc)
                        : Newtonsoft.Json.Linq.JValue.CreateNull(),
                    ["Theme"] = param?.Theme ?? LordaFen.AttachBridge.DEFAULT_THEME_MODE,
                    ["UploadCdrSourceFiles"] = param != null && param.UploadCdrSourceFiles,
                    ["CanvasBoardBackdrop"] = LordaFen.Services.CanvasBoard.CanvasBoardOptions.PersistedName(param?.CanvasBoardBackdrop ?? LordaFen.Services.CanvasBoard.CanvasBoardOptions.DefaultBackdrop)
                }
            };
        }
        catch (System.Exception exc)
        {
            return FailResponse(exc.Message);
        }
    }
    private static Newtonsoft.Json.Linq.JObject FailResponse(string message) => new Newtonsoft.Json.Linq.JObject
    {
        ["ok"] = false,
        ["error"] = new Newtonsoft.Json.Linq.JObject
        {
            ["message"] = message
        }
    };
}
