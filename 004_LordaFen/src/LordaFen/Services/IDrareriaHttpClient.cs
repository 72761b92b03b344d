/*
 * HTTP client offering request, download, upload and byte-fetch calls, each in an obsolete
 * synchronous form and an async form, plus stream opening and a download progress event.
 */
using System;
using System.Threading.Tasks;
using LordaFen.Bridge;

namespace LordaFen.Services;

public interface IDrareriaHttpClient
{
    /// <summary>
    /// Each synchronous member is obsolete and has an async twin with the same default timeout in
    /// milliseconds.
    /// </summary>
    [Obsolete("Use SendHttpRequestAsync instead. Synchronous HTTP blocks the calling thread.")]
    HttpProxyResponse SendHttpRequest(HttpProxyRequest request, int timeoutMs = 30000);

    [Obsolete("Use DownloadHttpFileAsync instead. Synchronous HTTP blocks the calling thread.")]
    HttpDownloadBridgeResponse DownloadHttpFile(HttpDownloadBridgeRequest request, int timeoutMs = 60000);

    [Obsolete("Use UploadHttpFileAsync instead. Synchronous HTTP blocks the calling thread.")]
    HttpUploadBridgeResponse UploadHttpFile(HttpUploadBridgeRequest request, int timeoutMs = 60000);

    [Obsolete("Use GetBytesAsync instead. Synchronous HTTP blocks the calling thread.")]
    byte[] GetBytes(string url, int timeoutMs = 30000);

    /// <summary>
    /// Defaults are 30000 ms for requests, byte fetches and streams, and 60000 ms for downloads and
    /// uploads.
    /// </summary>
    Task<HttpProxyResponse> SendHttpRequestAsync(HttpProxyRequest request, int timeoutMs = 30000);

    Task<HttpDownloadBridgeResponse> DownloadHttpFileAsync(HttpDownloadBridgeRequest request, int timeoutMs = 60000);

    Task<HttpUploadBridgeResponse> UploadHttpFileAsync(HttpUploadBridgeRequest request, int timeoutMs = 60000);

    Task<byte[]> GetBytesAsync(string url, int timeoutMs = 30000);

    /// <summary>
    /// The only member with no synchronous counterpart.
    /// </summary>
    Task<HttpProxyStreamResponse> OpenStreamAsync(HttpProxyRequest request, int timeoutMs = 30000);

    event EventHandler<HttpDownloadNotificationEventArgs> DownloadProgressChanged;
}
