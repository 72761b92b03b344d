/*
 * Runs the smart cutout (background removal) request and returns a local file path. RequestResult
 * reads the image file, base64-encodes it into a JSON body and posts it synchronously to the
 * remove-background route with the shared 120000 ms timeout. Failures throw in a fixed order: no
 * response, transport or HTTP status failure, empty body, error_code other than 10000, then
 * missing data. When data carries inline base64, it is decoded and saved to a temp file with an
 * extension taken from its type. Otherwise ReadDownloadUrl picks a URL and the file is downloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Utils;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;

namespace LordaFen.Services.ImageTools;

/// <summary>
/// 图像工具「智能抠图」真实 HTTP 调用层。
/// </summary>
public static class SmartCutoutSubmit
{
    private const string LogCategory = "SmartCutout";

    /// <summary>智能抠图 submit 提交路由。</summary>
    public const string SubmitUrl = "/image_tools/image_tools_r/remove-background";

    /// <summary>文档固定文案：请先登录后再使用智能抠图。</summary>
    public const string LoginRequiredMessage = "请先登录后再使用智能抠图。";

    /// <summary>
    /// 构造 submit 请求体（图片用原始 base64）。
    /// </summary>
    public static string BuildCutoutBody(string imageBase64)
    {
        // The body has one field holding the whole file as base64, so a 3 MB image sends roughly 4
        // MB of text.
        var payload = new Dictionary<string, object>
        {
            [Vocabulary.image] = imageBase64
        };
        return JsonConvert.SerializeObject(payload);
    }

    /// <summary>
    /// 构造智能抠图的 JSON 请求，沿用图像工具 submit 统一超时。
    /// </summary>
    /// <param name="payloadJson">submit 请求体 JSON（图片 base64）。</param>
    /// <returns>完整传输请求。</returns>
    public static HttpProxyRequest BuildCutoutRequest(string payloadJson)
    {
        return ImageToolSubmitProtocol.BuildJsonPost(SubmitUrl, payloadJson, ImageToolSubmitProtocol.DefaultTimeoutMilliseconds);
    }

    /// <summary>
    /// 判断 submit 响应业务层是否成功。成功码为 10000。
    /// 返回 null 表示成功；否则返回应反映的 err_msg（无则用 fallback）。
    /// </summary>
    public static string DescribeBusinessFailure(JObject response, string fallback)
    {
        // Only an explicit error_code of 10000 counts as success; a null response, a missing code
        // or any other number falls through.
        if (response?.Value<int?>(Vocabulary.error_code) == 10000)
        {
            return null;
        }
        // err_msg is preferred over the fallback, and a null response returns the fallback.
        return response?.Value<string>(Vocabulary.err_msg) ?? fallback;
    }

    /// <summary>
    /// Picks a result URL in priority order: data.data[0].url, then data.image.url, then data.url.
    /// Blank values at the first two fall through, while the last is returned even when null or
    /// blank.
    /// </summary>
    public static string ReadDownloadUrl(JToken dataToken)
    {
        if (dataToken is null)
        {
            return null;
        }
        if (dataToken["data"] is JArray filesArray && filesArray.Count > 0)
        {
            // Only the first file is used; further array entries are ignored.
            var fileToken = filesArray[0];
            var firstFileUrl = fileToken?.Value<string>(Vocabulary.url);
            if (!string.IsNullOrWhiteSpace(firstFileUrl))
            {
                return firstFileUrl;
            }
        }

        // image must be a JSON object here, so a plain string under image is skipped.
        if (dataToken[Vocabulary.image] is JObject imageObject)
        {
            var imageUrl = imageObject.Value<string>(Vocabulary.url);
            if (!string.IsNullOrWhiteSpace(imageUrl))
            {
                return imageUrl;
            }
        }

        return dataToken.Value<string>(Vocabulary.url);
    }

    /// <summary>
    /// 据结果 type 解析扩展名，无法识别时回退默认扩展名。
    /// </summary>
    public static string ResolveResultExtension(JToken dataToken)
    {
        // When type is absent, the FileKinds.Png value is mapped instead, and anything
        // ExtensionFromMimeType cannot map yields FileKinds.Bin.
        var resultType = (dataToken?.Value<string>(Vocabulary.type)) ?? FileKinds.Png;
        var mapped = DownloadHelper.ExtensionFromMimeType(resultType);
        if (!string.IsNullOrWhiteSpace(mapped))
        {
            return mapped;
        }
        return FileKinds.Bin;
    }

    public static bool IsLoginRequired(bool isLoggedIn)
    {
        // The first argument is fixed to true, leaving isLoggedIn as the only caller input.
        return FeatureAccessPolicy.IsBlockedByLogin(true, isLoggedIn);
    }

    /// <summary>智能抠图 submit 的真实请求（外部 HTTP）。</summary>
    /// <param name="imagePath">抠图输入图片路径。</param>
    public static string RequestResult(string imagePath)
    {
        // The whole file is read into memory, and a missing path throws from File.ReadAllBytes
        // before any request is made.
        var fileBytes = File.ReadAllBytes(imagePath);
        var binary = Convert.ToBase64String(fileBytes);
        var body = BuildCutoutBody(binary);
        // Only a copy truncated at 1024 is logged, so a large base64 payload does not flood the
        // log.
        LocalLogger.Write(LogCategory, Vocabulary.submit_body + DownloadHelper.Truncate(body, 1024));
        HttpProxyResponse response;
        const int smartCutoutSubmitTimeoutMs = ImageToolSubmitProtocol.DefaultTimeoutMilliseconds;
        {
            var httpRequest = BuildCutoutRequest(body);
            // Synchronous call; the same timeout is set on the request object and also passed to
            // the bridge.
            response = AttachBridge.Services.Http.SendHttpRequest(httpRequest, smartCutoutSubmitTimeoutMs);
        }

        if (response is null)
        {
            throw new Exception(Vocabulary.no_image_submit_response);
        }

        // A 401 or 403 becomes the login-expired message, and other non-2xx codes become text such
        // as "submit 失败：HTTP 404". Transport failures use ErrorMessage or the cutout fallback.
        var failureMessage = ImageToolSubmitProtocol.DescribeHttpFailure(
            response.Success, response.StatusCode, response.ErrorMessage,
            "智能抠图 submit 失败",
            "submit 失败：HTTP {0}");
        if (failureMessage is not null)
        {
            throw new Exception(failureMessage);
        }
        if (string.IsNullOrWhiteSpace(response.Body))
        {
            throw new Exception(Vocabulary.no_image_submit_response);
        }

        LocalLogger.Write(LogCategory, Vocabulary.submit_response + DownloadHelper.Truncate(response.Body, 1024));
        var submitResult = JObject.Parse(response.Body);
        // A 200 reply with error_code 10001 still throws here, carrying the server's err_msg.
        var bizFailureMessage = DescribeBusinessFailure(submitResult, "submit 返回业务失败");
        if (bizFailureMessage is not null)
        {
            throw new Exception(bizFailureMessage);
        }
        var dataToken = submitResult["data"];
        if (dataToken is null)
        {
            throw new Exception(Vocabulary.no_task_id_submit_response);
        }

        // submit 直接返回 base64 时解码写入临时文件。
        var base64 = DownloadHelper.ExtractImageUrl(dataToken);
        // Inline base64 takes priority over any URL in the same data, and whatever ExtractImageUrl
        // returns is treated as base64 text.
        if (!string.IsNullOrWhiteSpace(base64))
        {
            byte[] imgBytes;
            try
            {
                imgBytes = Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                // A malformed string is reported with its own message in place of the raw
                // FormatException.
                throw new Exception("智能抠图 submit 的 base64 非法");
            }
            var ext = ResolveResultExtension(dataToken);
            LocalLogger.Write(LogCategory, "抠图：submit base64 已回，写 staging");
            // The extension comes from data.type, not from the decoded bytes, and the temp file
            // path is the return value.
            return DownloadHelper.SaveToTempFile(imgBytes, ext, LogCategory);
        }

        // Reached only when no inline base64 came back.
        var downloadUrl = ReadDownloadUrl(dataToken);
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            throw new Exception(Vocabulary.no_download_url_submit);
        }

        LocalLogger.Write(LogCategory, Vocabulary.task_complete_download + downloadUrl);
        // The downloaded file's path is returned, matching the inline branch's return value.
        return DownloadHelper.DownloadFileSync(downloadUrl, LogCategory, FileKinds.Bin, ".png");
    }
}
