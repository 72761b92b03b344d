/*
 * Extracts the data object from a JSON response that reports success, returning null for blank
 * text, invalid JSON or a failed response.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal static class ResponseParser
{
    /// <summary>
    /// 応答 JSON が成功を示す場合に data オブジェクトを返す。
    /// </summary>
    private static JObject ParseSuccessData(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        JObject json;
        try
        {
            json = JObject.Parse(text);
        }
        catch (JsonReaderException)
        {
            return null;
        }

        // Success requires code 10000, and "success" must also be true when it is present.
        // {"code":10000} alone passes, while {"success":true,"code":0} and a missing code both
        // fail.
        int code = json.Value<int?>("code").GetValueOrDefault();
        bool? success = json.Value<bool?>("success");
        if (!(success ?? code == 10000) || code != 10000)
        {
            return null;
        }
        // Null when "data" is absent or is not an object.
        return json["data"] as JObject;
    }
}
