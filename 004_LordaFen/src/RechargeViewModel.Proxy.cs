/*
 * Sends every recharge HTTP call through the bridge's HTTP service and reduces the reply to a body
 * string. Any transport failure, non-2xx status or empty body becomes an
 * InvalidOperationException, whose message callers show as page text.
 */
using System;
using System.Threading.Tasks;
using LordaFen.Bridge;
using SilverUtil.Configuration;

internal sealed partial class RechargeViewModel
{
    #region Proxy

    /// <summary>
    /// Every request carries one header set to RechargeContentType. A second header is added only
    /// for the submit method, which is compared ignoring case. Both the request and the send call
    /// use a 30000 ms timeout.
    /// </summary>
    private async Task<string> SendRechargeProxyRequestAsync(string method, string url, string body)
    {
        HttpProxyRequest request = new HttpProxyRequest
        {
            Method = method,
            Url = url,
            Body = body,
            TimeoutMilliseconds = 30000
        };
        request.Headers[StringTable.Get(-533144399)] = RechargeContentType;

        if (string.Equals(method, RechargeSubmitMethod, StringComparison.OrdinalIgnoreCase))
        {
            request.Headers[StringTable.Get(-533177797)] = RechargeContentType;
        }

        var response = await LordaFen.AttachBridge.Services.Http.SendHttpRequestAsync(request, 30000).ConfigureAwait(true);
        if (response == null)
        {
            throw new InvalidOperationException("未收到代理HTTP响应");
        }

        if (!response.Success)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.ErrorMessage) ? "代理HTTP请求失败" : response.ErrorMessage);
        }

        // For example, 204 passes this check and then fails the empty-body check, while 302 throws
        // with "HTTP 302" in its message.
        if (response.StatusCode < 200 || response.StatusCode >= 300)
        {
            throw new InvalidOperationException($"代理HTTP请求失败 HTTP {response.StatusCode}");
        }

        if (string.IsNullOrWhiteSpace(response.Body))
        {
            throw new InvalidOperationException("代理HTTP响应正文为空");
        }

        return response.Body;
    }

    /// <summary>
    /// The order id is escaped with Uri.EscapeDataString before being appended to ResultPagePath,
    /// and the result is then combined by DrareriaEnvironment.
    /// </summary>
    private static string ResolveResultPageUrl(string orderId)
    {
        return DrareriaEnvironment.Combine(ResultPagePath + Uri.EscapeDataString(orderId));
    }

    #endregion
}
