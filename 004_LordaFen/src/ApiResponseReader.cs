using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Reads the edit services' reply envelope { code | success, message, data } and splits the
/// data URIs they return images in.
/// </summary>
internal static class ApiResponseReader
{
    /// <summary>
    /// The data segment of a successful reply. A blank or non-JSON body, a failure code (anything
    /// but 0, 200 or 10000) or a false success flag throws with the server's message; a reply
    /// without a data member is returned whole.
    /// </summary>
    public static JToken ParseResponse(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            throw new InvalidOperationException("编辑服务返回为空");
        }
        JObject root;
        try
        {
            root = JObject.Parse(responseBody);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("编辑服务返回不是有效 JSON：" + ex.Message);
        }
        int? code = root.Value<int?>("code");
        bool? success = root.Value<bool?>("success");
        bool failed = success.HasValue ? !success.Value : code.HasValue && code.Value != 0 && code.Value != 200 && code.Value != 10000;
        if (failed)
        {
            string message = root.Value<string>("message") ?? root.Value<string>("msg");
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "编辑服务返回失败：" + code : message);
        }
        JToken data = root["data"];
        return data == null || data.Type == JTokenType.Null ? root : data;
    }

    /// <summary>
    /// "data:image/jpeg;base64,AAAA" gives extension "jpeg" and "AAAA"; text without a data:
    /// prefix is all Base64 and has no extension (null).
    /// </summary>
    public static void SplitDataUri(string value, out string extension, out string base64)
    {
        extension = null;
        base64 = (value ?? string.Empty).Trim();
        if (!base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        int comma = base64.IndexOf(',');
        string header = comma < 0 ? base64.Substring(5) : base64.Substring(5, comma - 5);
        base64 = comma < 0 ? string.Empty : base64.Substring(comma + 1);
        int slash = header.IndexOf('/');
        if (slash >= 0)
        {
            string subtype = header.Substring(slash + 1);
            int semicolon = subtype.IndexOf(';');
            extension = semicolon < 0 ? subtype : subtype.Substring(0, semicolon);
        }
    }
}
