/*
 * Plain data models passed across the host bridge for proxied HTTP requests and responses,
 * streamed responses, file downloads with progress notifications, and uploads. Only
 * HttpDownloadNotification carries JSON attributes, and HttpProxyStreamResponse is the only model
 * that owns disposable resources.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace LordaFen.Bridge
{
  public sealed class HttpProxyRequest
  {
    /// <summary>
    /// Requests default to GET when Method is not set.
    /// </summary>
    public string Method { get; set; } = "GET";

    public string Url { get; set; }

    /// <summary>
    /// Request header names ignore case, so setting "content-type" after "Content-Type" overwrites
    /// the same entry.
    /// </summary>
    public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string Body { get; set; }

    public int? TimeoutMilliseconds { get; set; }
  }

  public sealed class HttpProxyResponse
  {
    public bool Success { get; set; }

    public int StatusCode { get; set; }

    public string Body { get; set; }

    /// <summary>
    /// Response headers use the default case-sensitive comparer, so lookups must match the stored
    /// case.
    /// </summary>
    public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

    public string ErrorMessage { get; set; }
  }

  public sealed class HttpProxyStreamResponse : IDisposable
  {
    public bool Success { get; set; }

    public int StatusCode { get; set; }

    public string ErrorMessage { get; set; }

    public System.IO.Stream Stream { get; set; }

    public HttpResponseMessage Response { get; set; }

    /// <summary>
    /// The stream is disposed before the response, each in its own try, so a failure in one still
    /// lets the other be released. Null members are skipped, and exceptions are swallowed.
    /// </summary>
    public void Dispose()
    {
      try { Stream?.Dispose(); } catch { }
      try { Response?.Dispose(); } catch { }
    }
  }

  public sealed class BrowserClosedEventArgs : EventArgs
  {
    public string BrowserWindowId { get; set; }

    public string Url { get; set; }

    public string Title { get; set; }
  }

  ///
  ///     发送到浏览器 fetch 代理中的 CDR 下载请求模型。
  ///
  public sealed class HttpDownloadBridgeRequest
  {
    public string DownloadId { get; set; }

    public string Url { get; set; }

    public string TargetFilePath { get; set; }

    public string SaveDirectory { get; set; }

    public string PreferredFileName { get; set; }

    public bool OverwriteExisting { get; set; }

    /// <summary>
    /// Download header names ignore case, like request headers.
    /// </summary>
    public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public int? TimeoutMilliseconds { get; set; }
  }

  ///
  ///     CDR 下载的同步响应模型。
  ///
  public sealed class HttpDownloadBridgeResponse
  {
    public bool Success { get; set; }

    public string DownloadId { get; set; }

    public string SavedFilePath { get; set; }

    public long FileSizeBytes { get; set; }

    public string ErrorMessage { get; set; }
  }

  ///
  ///     宿主在下载生命周期中触发的异步事件载荷。
  ///     格式刻意与现有 webMessage 一致，前端事件监听器仍可按 EventName 分发。
  ///
  public sealed class HttpDownloadNotification
  {
    [JsonProperty("EventName")]
    public string EventName { get; set; }

    [JsonProperty("DownloadId")]
    public string DownloadId { get; set; }

    [JsonProperty("download_id")]
    private string DownloadIdAlias
    {
      set
      {
        if (!string.IsNullOrWhiteSpace(value))
        {
          DownloadId = value;
        }
      }
    }

    [JsonProperty("Url")]
    public string Url { get; set; }

    [JsonProperty("TargetFilePath")]
    public string TargetFilePath { get; set; }

    [JsonProperty("BytesReceived")]
    public long BytesReceived { get; set; }

    /// <summary>
    /// TotalBytes and ProgressPercentage are nullable so they can be left unset, while
    /// BytesReceived always has a number.
    /// </summary>
    [JsonProperty("TotalBytes")]
    public long? TotalBytes { get; set; }

    [JsonProperty("ProgressPercentage")]
    public double? ProgressPercentage { get; set; }

    [JsonProperty("FileName")]
    public string FileName { get; set; }

    [JsonProperty("ErrorMessage")]
    public string ErrorMessage { get; set; }

    [JsonProperty("Timestamp")]
    public DateTimeOffset Timestamp { get; set; }
  }

  public sealed class HttpDownloadNotificationEventArgs : EventArgs
  {
    public HttpDownloadNotificationEventArgs(HttpDownloadNotification notification)
    {
      // Rejecting null here means handlers can read Notification without a null check.
      Notification = notification ?? throw new ArgumentNullException(nameof(notification));
    }

    public HttpDownloadNotification Notification { get; }
  }

  public sealed class HttpUploadBridgeRequest
  {
    public string UploadId { get; set; }

    public string Url { get; set; }

    public string FilePath { get; set; }

    public string Method { get; set; }

    public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string ContentType { get; set; }

    public string FileFieldName { get; set; }

    public bool? UseMultipart { get; set; }

    /// <summary>
    /// Form field names ignore case, so two fields differing only in case overwrite each other.
    /// </summary>
    public Dictionary<string, string> FormFields { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public int? TimeoutMilliseconds { get; set; }
  }

  public sealed class HttpUploadBridgeResponse
  {
    public bool Success { get; set; }

    public string UploadId { get; set; }

    public int StatusCode { get; set; }

    public string ResponseBody { get; set; }

    public string ErrorMessage { get; set; }

    public long BytesSent { get; set; }

    public long FileSizeBytes { get; set; }
  }
}
