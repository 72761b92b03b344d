/*
 * Posts tagged requests to the tool/coralBridge endpoint through a bridge HTTP client and returns
 * a result id taken from the reply. SendRequestAsync checks the tag and builds a JSON body of tag,
 * parameter and time. SendRequestAsyncCore posts that body as JSON and checks transport success.
 * EnsureSuccess then validates the code, success and data envelope, and ExtractResultId picks the
 * id out of data. SendRequest blocks on the same asynchronous path and always uses the default
 * bridge client.
 */
using System;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// LordaFen 统一桥接封装层。
/// </summary>
internal static class ProxyJsonClient
{
    /// <summary>
    /// 同步调用统一桥接。
    /// </summary>
    public static string SendRequest(string tag, object parameters, int timeoutMs)
    {
        // Runs the async call on the thread pool and blocks on Result, so any failure surfaces
        // wrapped in an AggregateException.
        return Task.Run(() => SendRequestAsync(tag, parameters, timeoutMs, null)).Result;
    }

    /// <summary>
    /// 异步调用统一桥接。
    /// </summary>
    public static Task<string> SendRequestAsync(
        string tag,
        object parameters,
        int timeoutMs,
        IDrareriaHttpClient httpClient)
    {
        // A blank tag is rejected before any body is built or request sent.
        if (string.IsNullOrWhiteSpace(tag))
        {
            throw new ArgumentException("tag不能为空", nameof(tag));
        }

        var requestBody = BuildRequestBody(tag, parameters);
        return SendRequestAsyncCore("tool/coralBridge", requestBody, timeoutMs, httpClient);
    }

    /// <summary>
    /// 异步调用统一桥接接口。
    /// </summary>
    public static async Task<string> SendRequestAsyncCore(
        string endpoint,
        string requestBody,
        int timeoutMs,
        IDrareriaHttpClient httpClient)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new ArgumentException("endpoint不能为空", nameof(endpoint));
        }

        // A null httpClient falls back to the shared bridge client, and a missing shared client
        // fails fast.
        var client = httpClient ?? LordaFen.AttachBridge.Services.Http;
        if (client == null)
        {
            throw new InvalidOperationException("桥接通道不可用");
        }

        // The timeout is set both on the request and on the send call.
        var request = new LordaFen.Bridge.HttpProxyRequest
        {
            Method = LordaFen.Bridge.HttpProxyMethods.Post,
            Url = endpoint,
            Headers =
            {
                [LordaFen.Bridge.HttpProxyHeaderNames.ContentType] = LordaFen.Bridge.HttpProxyContentTypes.Json
            },
            Body = string.IsNullOrWhiteSpace(requestBody) ? "{}" : requestBody,
            TimeoutMilliseconds = timeoutMs
        };

        var response = await client.SendHttpRequestAsync(request, timeoutMs).ConfigureAwait(false);
        // Transport failures are reported here, separately from the business-level checks in
        // EnsureSuccess.
        if (!response.Success)
        {
            throw new InvalidOperationException("桥接请求失败：" + (response.ErrorMessage ?? "未知错误"));
        }

        return ExtractResultId(EnsureSuccess(response.Body, StringTable.bgg(-533179101)));
    }

    /// <summary>
    /// 构建 LordaFen 统一桥接请求体。
    /// </summary>
    public static string BuildRequestBody(string tag, object parameters)
    {
        var body = new JObject
        {
            ["tag"] = tag
        };
        // Null parameters become an empty object, so parameter is always present in the body.
        body["parameter"] = ToParameterToken(parameters) ?? new JObject();
        body["time"] = "1776604800";
        return body.ToString(Formatting.None);
    }

    /// <summary>
    /// The id is read as a string directly from data first; otherwise it comes from a nested result
    /// object, or from the first element of an array when that object key is absent.
    /// </summary>
    private static string ExtractResultId(JObject data)
    {
        var resultToken = data[StringTable.bgg(-533178993)];
        if (resultToken == null)
        {
            var arrayData = data[StringTable.bgg(-533178758)] as JArray;
            // An empty or non-array value leaves resultToken null.
            resultToken = arrayData != null && arrayData.Count > 0 ? arrayData[0] : null;
        }

        // The top-level id wins over the nested one; a result token that is not an object
        // contributes nothing.
        var resultId = data.Value<string>(StringTable.bgg(-533178780))
                       ?? (resultToken as JObject)?.Value<string>(StringTable.bgg(-533178794));
        if (string.IsNullOrWhiteSpace(resultId))
        {
            // A missing or blank id is treated as a failed call.
            throw new InvalidOperationException(StringTable.bgg(-533178805));
        }

        return resultId;
    }

    /// <summary>
    /// 转换桥接 parameter 字段。
    /// </summary>
    private static JToken ToParameterToken(object parameters)
    {
        if (parameters == null)
        {
            return null;
        }

        // Strings holding JSON are embedded as parsed JSON. For example, "{\"a\":1}" becomes an
        // object and "5" becomes a number.
        if (parameters is string text)
        {
            try
            {
                return JToken.Parse(text);
            }
            catch
            {
                // Text that does not parse, such as hello, is sent as a JSON string value instead.
                return text;
            }
        }

        // Any other object is converted with Json.NET's default serializer settings.
        return JToken.FromObject(parameters);
    }

    private static JObject EnsureSuccess(string rawResponse, string action)
    {
        if (string.IsNullOrWhiteSpace(rawResponse))
        {
            throw new InvalidOperationException($"{action}返回为空。");
        }

        JObject response;
        try
        {
            response = JObject.Parse(rawResponse);
        }
        catch (JsonReaderException exception)
        {
            throw new InvalidOperationException($"{action}返回不是合法JSON", exception);
        }

        // A missing code reads as 0, which later fails the 10000 check.
        var code = response.Value<int?>("code").GetValueOrDefault();
        var successValue = response.Value<bool?>("success");
        // An explicit success flag takes precedence; without one, success is inferred from code
        // 10000.
        var success = successValue ?? code == 10000;
        var data = response["data"] as JObject;
        // All three must hold. For example, success true with code 20001 still fails, and code
        // 10000 with an array as data also fails.
        if (!success || code != 10000 || data == null)
        {
            // The error text comes from message, then msg, then a generic fallback.
            var message = response.Value<string>("message") ?? response.Value<string>("msg") ?? "未知错误";
            // A not-logged-in reply raises LoginRequiredException, so callers can tell it apart
            // from other failures.
            if (TaskSubmitPolicy.IsNotLoggedIn(code, message))
            {
                throw new LoginRequiredException("统一桥接账号未登录，请先登录。");
            }

            throw new InvalidOperationException($"{action}失败，code={code}，message={message}");
        }

        return data;
    }
}
