/*
 * Drives the two HTTP steps of the generate_svg vector conversion. UploadImageAndGetTempFileId
 * sends the image as a multipart upload and returns a temp_file_id. SubmitConvertToVectorTask then
 * posts that id with model generate_svg and returns a task_id for polling, so the calls must run
 * in that order. Both steps throw through the same sequence of checks: null response, transport or
 * HTTP status via ImageToolSubmitProtocol, empty body, then business code. Submit requires
 * error_code 10000, while upload also accepts a missing code when success is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using LordaFen.Bridge;
using LordaFen.Common;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;

namespace LordaFen.Services.ImageTools;

/// <summary>
/// 图像工具「生成智绘SVG」（{@code generate_svg}）真实 HTTP 调用层。
/// <para>
/// 图像文件 → multipart 上传至 /file/temp/upload 取得 temp_file_id；
/// 再提交 convert_to_vector 任务取得 task_id。
/// 响应字段 {success/error_code/err_msg/data}。
/// </para>
/// </summary>
public static partial class VectorizeProSubmit
{
    /// <summary>
    /// Used by upload when the caller passes a blank category, and always used by submit.
    /// </summary>
    private const string LogCategory = "VectorizePro";

    /// <summary>
    /// 导出长边像素上限，同时用作日志截断长度。
    /// </summary>
    public const int MaxExportEdgePixels = 1024;

    /// <summary>convert_to_vector submit 提交路由（文档提交地址）。</summary>
    public const string SubmitUrl = "/image_tools/convert_to_vector/generate/submit";



    /// <summary>临时 temp_file_id 上传路由（设计稿上传临时素材）。</summary>
    public const string UploadUrl = "/file/temp/upload";

    /// <summary>
    /// Builds the submit JSON from the temp file id and a fixed model name;
    /// SubmitConvertToVectorTask rejects blank ids before calling this.
    /// </summary>
    public static string BuildSubmitBody(string tempFileId)
    {
        var payload = new Dictionary<string, object>
        {
            ["temp_file_id"] = tempFileId,
            ["model"] = "generate_svg"
        };
        return JsonConvert.SerializeObject(payload);
    }

    public static string DescribeSubmitBusinessFailure(JObject response)
    {
        var code = response?.Value<int?>(Vocabulary.error_code);
        // A missing error_code counts as failure here, even when success is true.
        if (code == 10000)
        {
            return null;
        }

        return response?.Value<string>(Vocabulary.err_msg) ?? "convert_to_vector 业务失败";
    }

    /// <summary>
    /// {success:true} with no error_code passes, and {error_code:10000, success:false} also passes
    /// because a present code decides alone. {error_code:500} fails with err_msg or 上传失败.
    /// </summary>
    public static string DescribeUploadBusinessFailure(JObject response)
    {
        var code = response?.Value<int?>(Vocabulary.error_code);
        var success = response?.Value<bool?>(Vocabulary.success);
        if (code.HasValue && code.Value != 10000)
        {
            return response?.Value<string>(Vocabulary.err_msg) ?? "上传失败";
        }
        // success decides only when no code is present; a null response reaches here and fails
        // with the fallback.
        if (!code.HasValue && success != true)
        {
            return response?.Value<string>(Vocabulary.err_msg) ?? "上传失败";
        }
        return null;
    }

    /// <summary>
    /// 构建 /file/temp/upload 的 multipart 上传请求。
    /// </summary>
    public static HttpUploadBridgeRequest BuildUploadRequest(string imagePath)
    {
        // Each upload gets a fresh Guid in N format (32 hex digits, no hyphens), which also
        // appears in the start log.
        return new HttpUploadBridgeRequest
        {
            UploadId = Guid.NewGuid().ToString("N"),
            Url = VectorizeProSubmit.UploadUrl,
            FilePath = imagePath,
            Method = Vocabulary.POST,
            UseMultipart = true,
            FileFieldName = Vocabulary.file,
            ContentType = Vocabulary.image_jpeg,
            TimeoutMilliseconds = ImageToolSubmitProtocol.DefaultTimeoutMilliseconds
        };
    }

    public static HttpProxyRequest BuildSubmitRequest(string payloadJson, int requestTimeoutMilliseconds)
    {
        return ImageToolSubmitProtocol.BuildJsonPost(SubmitUrl, payloadJson, requestTimeoutMilliseconds);
    }

    /// <summary>uploadImageAndGetTempFileId 真实 HTTP（经 http-proxy multipart）。</summary>
    public static string UploadImageAndGetTempFileId(string imagePath, string logCategory)
    {
        // A blank or nonexistent path fails before any upload request is built.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            throw new FileNotFoundException(Vocabulary.image_path_not_exists_upload, imagePath ?? string.Empty);
        }

        // The caller's category is used when given; a blank one falls back to this class's
        // category.
        if (string.IsNullOrWhiteSpace(logCategory))
        {
            logCategory = LogCategory;
        }
        var request = BuildUploadRequest(imagePath);
        LocalLogger.Write(logCategory, Vocabulary.upload_start + request.UploadId + " path=" + imagePath);

        // With no HTTP service, the null-conditional yields a synthetic failed response, which
        // DescribeHttpFailure turns into the 基座未注入 message. The bridge call gets 60000 ms, while
        // the request object carries 120000 ms.
        var result = AttachBridge.Services.Http?.UploadHttpFile(request, 60000)
            ?? new HttpUploadBridgeResponse { Success = false, ErrorMessage = "基座未注入" };
        LocalLogger.Write(logCategory, $"upload → success={result.Success} status={result.StatusCode} err={result.ErrorMessage ?? string.Empty}", SilverUtil.Logging.LogLevel.Debug);
        LocalLogger.Write(logCategory, Vocabulary.upload_response + DownloadHelper.TruncateForLog(result.ResponseBody));

        if (result is null)
        {
            throw new Exception(Vocabulary.no_image_upload_response);
        }

        // A 403 from the upload yields the login-expired message, and a 500 yields "HTTP 500".
        var failureMessage = ImageToolSubmitProtocol.DescribeHttpFailure(
            result.Success, result.StatusCode, result.ErrorMessage,
            "上传失败",
            "HTTP {0}");
        if (failureMessage is not null)
        {
            throw new Exception(failureMessage);
        }

        if (string.IsNullOrWhiteSpace(result.ResponseBody))
        {
            throw new Exception(Vocabulary.no_image_upload_response);
        }

        var uploadResult = JObject.Parse(result.ResponseBody);
        var bizFailureMessage = DescribeUploadBusinessFailure(uploadResult);
        if (bizFailureMessage is not null)
        {
            throw new Exception(bizFailureMessage);
        }

        // ReadTempFileId reads the id from the reply that has already passed validation.
        return ReadTempFileId(uploadResult);
    }

    /// <summary>
    /// SubmitConvertToVector 真实 HTTP（外部 HTTP）。
    /// 返回 task_id，用于后续轮询。
    /// </summary>
    /// <param name="tempFileId">/file/temp/upload 返回的临时文件 ID。</param>
    /// <param name="requestTimeoutMilliseconds">HTTP 调用超时（毫秒）。</param>
    public static string SubmitConvertToVectorTask(
        string tempFileId,
        int requestTimeoutMilliseconds = ImageToolSubmitProtocol.DefaultTimeoutMilliseconds)
    {
        // Null, empty and whitespace ids are rejected before any network call.
        if (string.IsNullOrWhiteSpace(tempFileId))
            throw new ArgumentException("临时文件 ID 不能为空", nameof(tempFileId));

        var payloadJson = BuildSubmitBody(tempFileId);
        LocalLogger.Write(LogCategory, Vocabulary.submit_body + DownloadHelper.Truncate(payloadJson, MaxExportEdgePixels));

        var proxyRequest = BuildSubmitRequest(payloadJson, requestTimeoutMilliseconds);
        // The same timeout value goes on the request object and to the bridge call.
        var response = AttachBridge.Services.Http.SendHttpRequest(proxyRequest, requestTimeoutMilliseconds);
        // Logged before the null check, so the null-conditionals keep a missing response from
        // throwing here.
        LocalLogger.Write(LogCategory, $"submit → success={response?.Success} status={response?.StatusCode} err={response?.ErrorMessage ?? string.Empty} body={DownloadHelper.Truncate(response?.Body, MaxExportEdgePixels)}", SilverUtil.Logging.LogLevel.Debug);

        if (response is null)
        {
            throw new Exception(Vocabulary.no_image_submit_response);
        }

        // A transport failure without an ErrorMessage falls back to Vocabulary.submit_failure.
        var failureMessage = ImageToolSubmitProtocol.DescribeHttpFailure(
            response.Success, response.StatusCode, response.ErrorMessage,
            Vocabulary.submit_failure,
            "submit 失败：HTTP {0}");
        if (failureMessage is not null)
        {
            throw new Exception(failureMessage);
        }

        if (string.IsNullOrWhiteSpace(response.Body))
        {
            throw new Exception(Vocabulary.no_image_submit_response);
        }

        var submitResult = JObject.Parse(response.Body);
        // Requires error_code 10000 exactly, which is stricter than the upload check.
        var bizMessage = DescribeSubmitBusinessFailure(submitResult);
        if (bizMessage is not null)
        {
            throw new Exception(bizMessage);
        }

        // ReadSubmitTaskId extracts the task_id, which is returned to the caller for polling.
        return ReadSubmitTaskId(submitResult);
    }
}
