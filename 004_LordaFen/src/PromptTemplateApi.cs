/*
 * Stores and reads back a list of file names on the server's /files/ossKey endpoint through the
 * bridge HTTP service. SubmitNamesAsync posts the list and returns true only when the transport
 * succeeds and the body carries business code 10000. GetNamesAsync reads the list from the
 * output_files object of a 10000 reply. Neither method throws: failures become false or null, and
 * exceptions are logged under OssUploadService.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil.Configuration;
using SilverUtil.Logging;

internal static class PromptTemplateApi
{
    private static LordaFen.Services.IDrareriaHttpClient Http => LordaFen.AttachBridge.Services.Http;

    /// <summary>
    /// 提交名称列表
    /// </summary>
    public static async Task<bool> SubmitNamesAsync(IReadOnlyList<string> names)
    {
        try
        {
            // A null list is sent as an empty array, so the body always has the form
            // {"files":[...]}.
            IReadOnlyList<string> keys = names ?? new List<string>();
            var body = JsonConvert.SerializeObject(new { files = keys });
            var resp = await Http.SendHttpRequestAsync(new HttpProxyRequest
            {
                Method = "POST",
                Url = DrareriaEnvironment.Combine("/files/ossKey"),
                Body = body,
                Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "Content-Type", "application/json" } }
            }, 30000).ConfigureAwait(false);

            if (resp == null || !resp.Success)
            {
                LocalLogger.Warn("OssUploadService", "ConfirmPendingOssKeysAsync 网络失败: " + (resp == null ? "null response" : resp.ErrorMessage), string.Empty, 0);
                return false;
            }

            // Transport success is not enough; a blank body, a body that isn't a JSON object, or
            // one without code gives -1 and counts as failure.
            int code = PromptTemplateApi.ExtractBusinessCode(resp.Body);
            if (code != 10000)
            {
                LocalLogger.Warn("OssUploadService", $"ConfirmPendingOssKeysAsync 接口返回 code={code}", string.Empty, 0);
                return false;
            }

            LocalLogger.Info("OssUploadService", $"已确认 {keys.Count} 个 OSS key，已清除本地保留记录", string.Empty, 0);
            return true;
        }
        catch (Exception ex)
        {
            LocalLogger.Warn("OssUploadService", "ConfirmPendingOssKeysAsync 异常: " + ex.Message, string.Empty, 0);
            return false;
        }
    }

    /// <summary>
    /// Reads the list that SubmitNamesAsync stores (output_files.files). Null means the read failed,
    /// so the caller keeps its local list.
    /// </summary>
    public static async Task<IReadOnlyList<string>> GetNamesAsync()
    {
        try
        {
            var resp = await Http.SendHttpRequestAsync(new HttpProxyRequest
            {
                Method = "GET",
                Url = DrareriaEnvironment.Combine("/files/ossKey")
            }, 30000).ConfigureAwait(false);
            if (resp == null || !resp.Success)
            {
                return null;
            }

            JObject data = ExtractData(resp.Body);
            if (data == null)
            {
                return null;
            }
            // A 10000 reply without files gives an empty list rather than null, so it reads as a
            // successful empty result. Example: {"code":10000,"output_files":{"files":["a","b"]}}
            // returns a and b.
            return data["files"]?.ToObject<List<string>>() ?? new List<string>();
        }
        catch (Exception ex)
        {
            LocalLogger.Warn("OssUploadService", "GetNamesAsync 异常: " + ex.Message, string.Empty, 0);
            return null;
        }
    }

    /// <summary>
    /// 业务 code 为 10000 时从响应体中提取数据对象
    /// </summary>
    private static JObject ExtractData(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            var json = JObject.Parse(body);
            int? code = json.Value<int?>("code");
            // Any other code, or an output_files value that isn't an object, yields null just as a
            // parse failure does.
            return code.GetValueOrDefault() == 10000 ? json["output_files"] as JObject : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 从响应体中提取业务 code
    /// </summary>
    private static int ExtractBusinessCode(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return -1;
        try
        {
            var json = JObject.Parse(body);
            int? code = json.Value<int?>("code");
            // A missing code gives -1; a value that can't convert to int throws inside Value and
            // also ends as -1.
            return code.GetValueOrDefault(-1);
        }
        catch (Exception)
        {
            return -1;
        }
    }
}
