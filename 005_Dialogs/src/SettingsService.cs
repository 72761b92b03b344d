using Newtonsoft.Json.Linq;

/// <summary>
/// 店铺配置请求体的辅助：只写入已知（非 null）的值，未设置的键不出现在请求里。
/// </summary>
internal static class SettingsService
{
    public static void AssignIfKnown(JObject body, string key, string value)
    {
        // Only null is left out, so an empty string is still written.
        if (value != null)
        {
            body[key] = value;
        }
    }
}
