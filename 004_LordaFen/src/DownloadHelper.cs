/*
 * Helpers that turn remote image references into local temporary files and map between MIME types,
 * file extensions and the leading bytes of image data. DownloadFileAsync sends a HEAD request
 * through the bridge HTTP service and picks an extension from Content-Type, then from the URL,
 * then from a default. It then has the bridge write the body to a new file under the temp folder's
 * LordaFen/OssUploads directory. SaveToTempFile writes bytes already in memory to that same
 * directory. A separate shared HttpClient is built once during type initialization, after the
 * process-wide TLS protocol setting is widened.
 */
using LordaFen.Bridge;
using LordaFen.Common;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

/// <summary>
/// 文件下载辅助方法
/// </summary>
internal static class DownloadHelper
{
    /// <summary>
    /// Evaluated on every access rather than cached, so each call uses whatever service instance
    /// the bridge exposes at that moment.
    /// </summary>
    private static LordaFen.Services.IDrareriaHttpClient AttachHttp => LordaFen.AttachBridge.Services.Http;

    /// <summary>
    /// Built during type initialization, so CreateSharedHttpClient and its TLS change run before
    /// GetHttpClient can hand this client out.
    /// </summary>
    private static readonly HttpClient _sharedHttpClient = CreateSharedHttpClient();

    /// <summary>
    /// 安全截断字符串 - 避免数组越界异常
    /// </summary>
    /// <param name="value">原始字符串</param>
    /// <param name="maxLength">最大长度</param>
    /// <returns>截断后的字符串</returns>
    internal static string Truncate(string value, int maxLength)
    {
        // Null comes back as an empty string, so callers can log the result without a null check;
        // maxLength must not be negative for non-empty input, or Substring throws.
        if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
        if (value.Length <= maxLength) return value;
        // The marker is added after the cut, so the output is longer than maxLength: a
        // 600-character value with limit 512 yields 512 characters plus the marker.
        return value.Substring(0, maxLength) + "...<已截断>";
    }

    /// <summary>
    /// 安全截断字符串（使用默认最大长度512）
    /// </summary>
    /// <param name="value">原始字符串</param>
    /// <returns>截断后的字符串</returns>
    internal static string TruncateForLog(string value)
    {
        return Truncate(value, 512);
    }

    /// <summary>
    /// 根据 MIME 类型推断文件扩展名
    /// </summary>
    internal static string ExtensionFromMimeType(string mimeType)
    {
        if (string.IsNullOrWhiteSpace(mimeType)) return null;
        // The whole string is compared after lowercasing, with no trimming or parameter removal,
        // so "IMAGE/PNG" maps to .png but "image/png; charset=binary" returns null.
        switch (mimeType.ToLowerInvariant())
        {
            case "image/png":     return ".png";
            case "image/jpg":
            case "image/jpeg":    return ".jpg";
            case "image/webp":    return ".webp";
            case "image/svg+xml": return ".svg";
            case "image/gif":     return ".gif";
            case "image/bmp":     return ".bmp";
            default:              return null;
        }
    }

    /// <summary>
    /// 根据文件扩展名推断 MIME 类型
    /// </summary>
    internal static string MimeTypeFromExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension)) return null;
        // Keys carry no leading dot: " jpeg " trims to jpeg and gives image/jpeg, while ".png"
        // matches no case and returns null, unlike the dotted output of ExtensionFromMimeType.
        switch (extension.Trim().ToLowerInvariant())
        {
            case "png":  return "image/png";
            case "jpg":
            case "jpeg": return "image/jpeg";
            case "webp": return "image/webp";
            case "gif":  return "image/gif";
            case "svg":  return "image/svg+xml";
            case "bmp":  return "image/bmp";
            default:     return null;
        }
    }

    /// <summary>
    /// 通过文件魔数（magic bytes）推断文件扩展名
    /// </summary>
    internal static string DetectImageExtension(byte[] buffer)
    {
        // Fewer than four bytes can't be classified; the checks below run in order, the first
        // match wins, and some add their own length guard before reading past index 3 (the PNG
        // branch needs eight bytes though it compares four).
        if (buffer == null || buffer.Length < 4) return null;
        // PNG
        if (buffer.Length >= 8 && buffer[0] == 0x89 && buffer[1] == 0x50 && buffer[2] == 0x4E && buffer[3] == 0x47)
            return ".png";
        // JPEG
        if (buffer[0] == 0xFF && buffer[1] == 0xD8)
            return ".jpg";
        // WebP: RIFF....WEBP
        if (buffer.Length >= 12 && buffer[0] == 0x52 && buffer[1] == 0x49 && buffer[2] == 0x46 && buffer[3] == 0x46 &&
            buffer[8] == 0x57 && buffer[9] == 0x45 && buffer[10] == 0x42 && buffer[11] == 0x50)
            return ".webp";
        // GIF
        if (buffer.Length >= 6 && buffer[0] == 0x47 && buffer[1] == 0x49 && buffer[2] == 0x46 && buffer[3] == 0x38)
            return ".gif";
        // BMP
        if (buffer[0] == 0x42 && buffer[1] == 0x4D)
            return ".bmp";
        // No recognized signature gives null, leaving the caller to pick an extension.
        return null;
    }

    /// <summary>
    /// 将下载到的图像字节落地为带正确扩展名的临时文件
    /// </summary>
    internal static string SaveToTempFile(byte[] imageBytes, string preferredExtension, string logSource)
    {
        // Null or empty input throws before anything touches the disk.
        if (imageBytes == null || imageBytes.Length == 0)
            throw new Exception("下载到的图片内容为空");

        // A blank extension falls back to .png, and a missing dot is added, so "jpg" becomes
        // ".jpg" while ".webp" is kept as given.
        string safeExt = string.IsNullOrWhiteSpace(preferredExtension) ? ".png" : preferredExtension;
        if (!safeExt.StartsWith(".", StringComparison.Ordinal))
            safeExt = "." + safeExt;

        // Same directory that DownloadFileAsync writes to; CreateDirectory does nothing when it
        // already exists.
        string tempDir = Path.Combine(Path.GetTempPath(), "LordaFen", "OssUploads");
        Directory.CreateDirectory(tempDir);
        // A fresh GUID name gives each call its own file instead of overwriting an earlier one.
        string filePath = Path.Combine(tempDir, string.Format("{0}{1}", Guid.NewGuid(), safeExt));
        File.WriteAllBytes(filePath, imageBytes);
        LocalLogger.Write(logSource, string.Format("已落地上传文件：{0}，大小：{1} bytes", filePath, imageBytes.Length), LogLevel.Info, string.Empty);
        return filePath;
    }

    /// <summary>
    /// 从 JSON 节点中提取图片地址
    /// </summary>
    internal static string ExtractImageUrl(JToken node)
    {
        if (node == null) return null;

        // Keys are tried in the order download_fingerprint, downloadFingerprint, output_ruleId;
        // the ?? chain only skips null, so a blank first value stops it and the code moves on to
        // the fallbacks below.
        string downloadFingerprint = node.Value<string>("download_fingerprint")
            ?? node.Value<string>("downloadFingerprint")
            ?? node.Value<string>("output_ruleId");
        if (!string.IsNullOrWhiteSpace(downloadFingerprint)) return downloadFingerprint;

        string hint = node["download_fingerprint"]?.ToString();
        if (!string.IsNullOrWhiteSpace(hint)) return hint;

        // Last resort: download_fingerprint of the first output_files entry; later entries are not
        // examined and a non-array value is ignored.
        JArray outputs = node["output_files"] as JArray;
        if (outputs != null && outputs.Count > 0)
        {
            hint = outputs[0]?["download_fingerprint"]?.ToString();
            if (!string.IsNullOrWhiteSpace(hint)) return hint;
        }
        return null;
    }

    /// <summary>
    /// 同步下载文件到临时目录
    /// </summary>
    internal static string DownloadFileSync(string url, string logSource, string defaultExtension, string fileNamePrefix)
    {
        // Runs the async method on the thread pool and blocks for its result, so its awaits don't
        // resume on the caller's synchronization context; exceptions reach the caller wrapped in
        // an AggregateException.
        return Task.Run(() => DownloadFileAsync(url, logSource, defaultExtension, fileNamePrefix)).Result;
    }

    /// <summary>
    /// 先通过 HEAD 请求识别文件类型，再下载文件到临时目录
    /// </summary>
    internal static async Task<string> DownloadFileAsync(string url, string logSource, string defaultExtension, string fileNamePrefix)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("下载地址不能为空", nameof(url));

        // HEAD only supplies a Content-Type hint: a null, failed or non-2xx reply is just logged
        // and the download still goes ahead.
        HttpProxyResponse headResponse = await AttachHttp.SendHttpRequestAsync(new HttpProxyRequest
        {
            Method = "HEAD",
            Url = url,
            TimeoutMilliseconds = 60000
        }, 60000).ConfigureAwait(false);

        LocalLogger.Write(logSource, string.Format("HEAD 响应：URL={0}，Success={1}，StatusCode={2}，Error={3}", url, headResponse?.Success, headResponse?.StatusCode, headResponse?.ErrorMessage ?? string.Empty), LogLevel.Info, string.Empty);

        string contentType = null;

        if (headResponse != null && headResponse.Success && headResponse.StatusCode >= 200 && headResponse.StatusCode < 300)
        {
            string headerValue;
            if (headResponse.Headers != null && headResponse.Headers.TryGetValue("Content-Type", out headerValue))
                contentType = headerValue;
        }
        else
        {
            LocalLogger.Write(logSource, string.Format("HEAD 请求失败，StatusCode={0}，Success={1}，Error={2}", headResponse?.StatusCode, headResponse?.Success, headResponse?.ErrorMessage ?? string.Empty), LogLevel.Info, string.Empty);
        }

        // Fallback chain is Content-Type, then the URL, then defaultExtension or .png. Example:
        // Content-Type image/jpeg gives .jpg; with no usable header, a URL ending a.webp?x=1 gives
        // .webp.
        string extension = ExtensionFromMimeType(contentType);
        if (!string.IsNullOrWhiteSpace(extension))
        {
            LocalLogger.Write(logSource, $"Content-Type：{contentType}，mimeType：{extension}", LogLevel.Info, string.Empty);
        }
        else
        {
            extension = GetExtensionFromUrl(url, defaultExtension);
            LocalLogger.Write(logSource, "无法从 Content-Type 推断图片 MIME 类型，尝试从 URL：" + (extension ?? "<null>"), LogLevel.Info, string.Empty);
        }
        // Reached only when the URL has no usable extension and defaultExtension is blank, since
        // GetExtensionFromUrl already returns defaultExtension as its fallback.
        if (string.IsNullOrWhiteSpace(extension))
        {
            // Unlike SaveToTempFile, no dot is added here, so defaultExtension is expected to
            // carry its own.
            extension = string.IsNullOrWhiteSpace(defaultExtension) ? ".png" : defaultExtension;
            LocalLogger.Write(logSource, "使用默认扩展名：" + extension, LogLevel.Info, string.Empty);
        }

        string tempDir = Path.Combine(Path.GetTempPath(), "LordaFen", "OssUploads");
        Directory.CreateDirectory(tempDir);
        // Name is prefix, underscore, GUID, extension; a null prefix formats as empty and leaves
        // just the leading underscore.
        string savedFilePath = Path.Combine(tempDir, string.Format("{0}_{1}{2}", fileNamePrefix, Guid.NewGuid(), extension));

        // The bridge writes the body straight to savedFilePath, replacing any existing file; the
        // extension chosen above is not checked against the bytes that arrive.
        HttpDownloadBridgeResponse imageResponse = await AttachHttp.DownloadHttpFileAsync(new HttpDownloadBridgeRequest
        {
            Url = url,
            TargetFilePath = savedFilePath,
            OverwriteExisting = true,
            TimeoutMilliseconds = 60000
        }, 60000).ConfigureAwait(false);

        LocalLogger.Write(logSource, string.Format("下载确认响应：Origin={0}，Success={1}，SavedFilePath={2}，Error={3}", url, imageResponse?.Success, imageResponse?.SavedFilePath ?? string.Empty, imageResponse?.ErrorMessage ?? string.Empty), LogLevel.Info, string.Empty);
        // A null reply or Success false throws with the bridge's error text, or a generic one when
        // that is null.
        if (imageResponse == null || !imageResponse.Success)
            throw new Exception("图像下载失败: " + (imageResponse?.ErrorMessage ?? "下载文件失败"));

        // Success alone is not accepted: the file must exist at the path requested here, not at
        // the SavedFilePath the bridge reports.
        if (!File.Exists(savedFilePath))
            throw new Exception("图像下载失败: 未生成本地文件");

        long downloadedLength = new FileInfo(savedFilePath).Length;
        LocalLogger.Write(logSource, string.Format("已落地上传文件：{0}，大小：{1} bytes", savedFilePath, downloadedLength), LogLevel.Info, string.Empty);
        return savedFilePath;
    }

    /// <summary>
    /// 从 URL 中提取文件扩展名，失败时返回备用值
    /// </summary>
    internal static string GetExtensionFromUrl(string url, string fallback)
    {
        // A null url throws in Split, and like any failure in this block it is swallowed so
        // fallback is returned.
        try
        {
            // The query string is cut first, so b.jpeg?sig=1 gives ".jpeg"; extensions over six
            // characters including the dot, such as ".download", fall through to fallback.
            string extension = Path.GetExtension(url.Split('?')[0]);
            if (!string.IsNullOrEmpty(extension) && extension.Length <= 6)
                return extension;
        }
        catch
        {
        }
        return fallback;
    }

    /// <summary>
    /// 获取共享 HttpClient
    /// </summary>
    internal static HttpClient GetHttpClient()
    {
        return _sharedHttpClient;
    }

    /// <summary>
    /// 创建共享 HttpClient（启用 GZip 解压等）
    /// </summary>
    private static HttpClient CreateSharedHttpClient()
    {
        // Runs before the client exists so its connections see the widened protocol set.
        EnsureTls12Enabled();

        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        var client = new HttpClient(handler);
        client.Timeout = TimeSpan.FromSeconds(60);
        return client;
    }

    /// <summary>
    /// 确保启用 TLS 1.0/1.1/1.2
    /// </summary>
    private static void EnsureTls12Enabled()
    {
        try
        {
            SecurityProtocolType required = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Flags are only OR-ed in, so protocols already enabled stay on; an exception from
            // setting the property is ignored and the client is still built.
            if ((ServicePointManager.SecurityProtocol & required) != required)
                ServicePointManager.SecurityProtocol |= required;
        }
        catch
        {
        }
    }
}
