using System.Collections.Generic;
using LordaFen.Bridge;
using LordaFen.Common;

namespace LordaFen.Services.ImageTools;

/// <summary>
/// 图像工具 submit 的共用协议层：
/// 统一 POST JSON 请求体、超时、轮询上限，以及 HTTP 失败文案口径。
/// </summary>
public static class ImageToolSubmitProtocol
{
    /// <summary>
    /// 图像工具 submit 请求超时。<see cref="HttpProxyRequest.TimeoutMilliseconds"/>
    /// 单位毫秒 → 120000 = 2 分钟。
    /// </summary>
    public const int DefaultTimeoutMilliseconds = 120000;

    /// <summary>设计稿轮询上限：单次查询最近 30 次后停止轮询（不再刷新）。</summary>
    public const int PollMaxAttempts = 30;

    /// <summary>设计稿轮询间隔：每 1 秒一次。</summary>
    public const int PollIntervalMilliseconds = 1000;

    /// <summary>
    /// 构造 HTTP POST JSON 请求（Content-Type: application/json）。
    /// </summary>
    /// <param name="url">请求地址。</param>
    /// <param name="payloadJson">请求体 JSON。</param>
    /// <param name="timeoutMilliseconds">请求超时（毫秒）。</param>
    /// <returns>完整传输请求。</returns>
    public static HttpProxyRequest BuildJsonPost(string url, string payloadJson, int timeoutMilliseconds)
    {
        // Every call builds a new header dictionary, so changing one request's headers never
        // affects another.
        return new HttpProxyRequest
        {
            Method = Vocabulary.POST,
            Url = url,
            Body = payloadJson,
            TimeoutMilliseconds = timeoutMilliseconds,
            Headers = new Dictionary<string, string>
            {
                [Vocabulary.content_type] = Vocabulary.application_json
            }
        };
    }

    /// <summary>
    /// 统一 submit HTTP 失败文案：网关 401/403 → 登录过期固定文案；其余非 2xx → 按格式输出状态码。
    /// 成功返回 null。
    /// </summary>
    /// <param name="success">传输层是否成功。</param>
    /// <param name="statusCode">ProxyResult 提供的真实 HTTP 状态码。</param>
    /// <param name="errorMessage">传输层失败原因（可空）。</param>
    /// <param name="failedFallback">无错误信息时的回退文案（可空）。</param>
    /// <param name="httpFailureFormat">非 2xx 失败文案格式，必须含一个 {0} 状态码占位符。</param>
    public static string DescribeHttpFailure(
        bool success, int statusCode, string errorMessage,
        string failedFallback, string httpFailureFormat)
    {
        // A transport failure wins over any status code. An empty errorMessage is returned as is;
        // the fallback applies only when it is null.
        if (!success)
        {
            return errorMessage ?? failedFallback;
        }

        // Checked before the range test so 401 and 403 get the fixed login text instead of a
        // formatted code.
        if (statusCode == 401 || statusCode == 403)
        {
            return "登录已过期，请重新登录后再试";
        }

        // Any status outside 200–299 is formatted. For example, 500 with "HTTP {0}" gives "HTTP
        // 500", while 204 counts as success.
        if (statusCode is < 200 or >= 300)
        {
            return string.Format(httpFailureFormat, statusCode);
        }

        // Null means no failure; callers test the result with "is not null".
        return null;
    }
}
