/*
 * Sends file-record JSON through the host's HTTP proxy client as a POST with a JSON content type.
 * It maps the proxy reply into a FileRecordHttpResult success or failure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Services;
using SilverUtil.FileUpload;

namespace LordaFen.Common
{
    public sealed class DrareriaHttpFileRecordTransport : IFileRecordTransport
    {
        private readonly IDrareriaHttpClient _http;

        public DrareriaHttpFileRecordTransport(IDrareriaHttpClient http)
        {
            if (http == null) throw new ArgumentNullException("http");
            _http = http;
        }

        public async Task<FileRecordHttpResult> PostJsonAsync(string url, string jsonBody, int timeoutMs)
        {
            // The timeout goes both into the request and as the call's own timeout argument.
            HttpProxyResponse response = await _http.SendHttpRequestAsync(
                new HttpProxyRequest
                {
                    Method = "POST",
                    Url = url,
                    Body = jsonBody,
                    TimeoutMilliseconds = timeoutMs,
                    Headers = new Dictionary<string, string> { { "Content-Type", "application/json" } }
                },
                timeoutMs).ConfigureAwait(false);

            // A null reply fails with status 0. A reply without Success fails with its status code
            // and its error message, or its body when the message is null.
            if (response == null) return FileRecordHttpResult.Fail(0, "宿主返回空响应");
            if (!response.Success)
                return FileRecordHttpResult.Fail(response.StatusCode, response.ErrorMessage ?? response.Body);
            return FileRecordHttpResult.Ok(response.StatusCode, response.Body);
        }
    }
}
