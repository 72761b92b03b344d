/*
 * Resolves a user's search keyword, sending it to a backend keyword endpoint only when it contains
 * a CJK ideograph and otherwise passing it through unchanged. ResolveAsync first checks
 * ContainsCjk. It then posts a JSON body through the AttachBridge HTTP service with a 5000 ms
 * limit and returns the trimmed data.keyword only when the reply reports success. Every other
 * outcome, including exceptions, yields the original input untrimmed.
 */
using System.Threading.Tasks;
using LordaFen.Common;
using SilverUtil.Logging;

namespace LordaFen.Services.IconSource;

/// <summary>
/// 搜索关键词处理。
/// 含中文的关键词提交后端关键词接口换取检索词；其余情况直接透传原始关键词。
/// </summary>
public static class KeywordTranslator
{
    /// <summary>
    /// 返回待搜索关键词。
    /// 任何异常或超时都回退到原词，保证搜索必定继续执行。
    /// </summary>
    /// <param name="keyword">用户输入的关键词</param>
    /// <returns>搜索词（已去除首尾空白），异常/超时时为原始入参</returns>
    public static async Task<string> ResolveAsync(string keyword)
    {
        // Null, empty or whitespace-only input is returned as is, so callers can get null back.
        if (string.IsNullOrWhiteSpace(keyword))
            return keyword;
        // Input such as "cat" skips the network call, while "猫 icon" goes on because ContainsCjk
        // finds 猫.
        if (!ContainsCjk(keyword))
            return keyword;

        const string logCategory = "IconKeyword";
        try
        {
            var payload = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                keyword = keyword
            });
            const string translatorUrl = "https://api.example/api/count/api/sresource_element/keyword/";
            var requestHeaders = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                [Vocabulary.content_type] = Vocabulary.application_json
            };
            var requestPayload = new LordaFen.Bridge.HttpProxyRequest
            {
                Method = Vocabulary.POST,
                Url = translatorUrl,
                Body = payload,
                Headers = requestHeaders
            };
            var response = await AttachBridge.Services.Http
                .SendHttpRequestAsync(requestPayload, 5000)
                .ConfigureAwait(false);
            if (response is not null && response.Success && !string.IsNullOrEmpty(response.Body))
            {
                var responseBody = Newtonsoft.Json.Linq.JObject.Parse(response.Body);
                // A missing or null success field reads as false through GetValueOrDefault.
                var isSuccess = responseBody.Value<bool?>(Vocabulary.success).GetValueOrDefault();
                var resolvedKeyword = responseBody["data"]?["keyword"]?.ToString();
                // A whitespace-only keyword from the server is rejected here, so trimming never
                // produces an empty result.
                if (resolvedKeyword != null && isSuccess && !string.IsNullOrWhiteSpace(resolvedKeyword))
                {
                    return resolvedKeyword.Trim();
                }
            }
        }
        catch (System.Exception ex)
        {
            // The failure is only logged; control falls through to return the original keyword.
            SilverUtil.Logging.LocalLogger.Warn(logCategory, Vocabulary.keyword + ex.Message);
        }

        // 异常/非成功/空结果/超时都回退到原词
        return keyword;
    }

    /// <summary>
    /// 判断给定字符串是否包含 CJK 汉字（U+4E00-U+9FFF）
    /// </summary>
    /// <param name="s">待判断的字符串</param>
    /// <returns>true 表示存在至少一个汉字</returns>
    public static bool ContainsCjk(string s)
    {
        foreach (var c in s)
        {
            // The range covers the CJK Unified Ideographs block only, so kana, Hangul, extension
            // blocks and full-width punctuation do not count.
            if (c is >= '一' and <= '鿿')
                return true;
        }
        return false;
    }
}
