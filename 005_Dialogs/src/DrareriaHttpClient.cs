/*
 * Sends HTTP requests for callers and turns every outcome into a response object instead of an
 * exception: plain request/reply, streamed reads, downloads to disk with progress events,
 * multipart uploads and raw byte fetches. Each synchronous entry point checks its arguments, runs
 * the matching async method through Task.Run, blocks on Result and turns an AggregateException
 * into a failed response. Every URL passes through ResolveUrl, and the session token is attached
 * only when IsApiUrl accepts the resolved URL. A JSON error code of 20001 in a plain reply causes
 * one retry with a token from textReader. Session outcomes are either held in a
 * RequestSessionState and raised by FlushSessionState after a synchronous call, or raised at once
 * when no state object is passed.
 */
using LordaFen.Bridge;
using LordaFen.Services;
using Newtonsoft.Json.Linq;
using SilverUtil.Configuration;
using SilverUtil.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed partial class DrareriaHttpClient : IDrareriaHttpClient, IDisposable
{
    /// <summary>
    /// Supplies AccessToken, read once at the start of each request, and HasActiveSession, which is
    /// checked only on the 20001 path of SendProxyRequestAsync.
    /// </summary>
    private readonly IDrareriaSessionProvider sessionProvider;
    /// <summary>
    /// Used only in SendProxyRequestAsync: ReadTextAsync supplies a replacement token after a 20001
    /// reply, and Reset is called when the retry with that token also gets 20001.
    /// </summary>
    private readonly ITextReader textReader;
    /// <summary>
    /// Primary client for every send. Its handler leaves the proxy setting at its default and keeps
    /// its own cookie container for the life of this object.
    /// </summary>
    private readonly HttpClient httpClient;
    /// <summary>
    /// Proxy-disabled client with a separate cookie container, so cookies set through one client
    /// are not sent by the other. Only SendWithTokenAsync uses it, as a fallback after
    /// IsProxyFailure matches.
    /// </summary>
    private readonly HttpClient directHttpClient;

    public DrareriaHttpClient(IDrareriaSessionProvider sessionProvider, ITextReader textReader)
    {
        // Both dependencies are required; a null argument fails construction rather than failing
        // later inside a request.
        this.sessionProvider = sessionProvider ?? throw new ArgumentNullException(ResourceStrings.fqv(-1226068805));
        this.textReader      = textReader ?? throw new ArgumentNullException(ResourceStrings.fqv(-1226068816));

        try
        {
            // This ORs extra TLS versions into the process-wide ServicePointManager setting, so it
            // affects every connection in the process. Any exception is swallowed so construction
            // still succeeds where the setter throws.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }
        catch
        {
        }

        HttpClientHandler proxyHandler = new HttpClientHandler
        {
            UseCookies               = true
            , CookieContainer        = new CookieContainer()
            , AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        // The client has no timeout of its own; each send instead gets a CancellationTokenSource
        // sized by NormalizeTimeout. HttpClient's 100-second default would otherwise cut off
        // requests that NormalizeTimeout allows to run up to 120 seconds.
        httpClient = new HttpClient(proxyHandler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        HttpClientHandler directHandler = new HttpClientHandler
        {
            UseCookies               = true
            , CookieContainer        = new CookieContainer()
            , AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            , UseProxy               = false
        };

        directHttpClient = new HttpClient(directHandler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// Raised synchronously by RaiseDownloadNotification from inside the download loop. After the
    /// ConfigureAwait(false) awaits this is usually not the caller's thread, so UI handlers must
    /// marshal their work themselves.
    /// </summary>
    public event EventHandler<HttpDownloadNotificationEventArgs> DownloadProgressChanged;

    /// <summary>
    /// A null request throws. A blank Url returns a failed response without touching the network.
    /// Anything else blocks until SendProxyRequestAsync finishes.
    /// </summary>
    public HttpProxyResponse SendHttpRequest(HttpProxyRequest request, int timeoutMs = 30000)
    {
        if (request == null)
        {
            throw new ArgumentNullException(ResourceStrings.fqv(-1226068827));
        }

        if (string.IsNullOrWhiteSpace(request.Url))
        {
            return new HttpProxyResponse
            {
                Success        = false
                , ErrorMessage = ResourceStrings.fqv(-1226069579)
            };
        }

        // Collects login-expired and prompt outcomes found during the async work.
        // FlushSessionState raises them on this thread after Result returns, instead of raising
        // them from a pool thread partway through the call.
        RequestSessionState session = new RequestSessionState();

        try
        {
            // Task.Run starts the async method on the thread pool rather than on the caller's
            // synchronization context before Result blocks the caller.
            HttpProxyResponse response = Task.Run(() => SendProxyRequestAsync(request, timeoutMs, session)).Result;
            FlushSessionState(session);
            return response;
        }
        catch (AggregateException aggregateException)
        {
            // Result wraps the real exception in an AggregateException. The inner exception
            // supplies the message, and the wrapper itself is used if there is none.
            Exception inner = aggregateException.InnerException ?? aggregateException;
            // Flushing on failure as well still raises any outcome that was recorded before the
            // exception.
            FlushSessionState(session);
            LogInfo(ResourceStrings.fqv(-1226068774) + inner.GetType().Name + ResourceStrings.fqv(-1226174468) + inner.Message + ResourceStrings.fqv(-1226133717) + inner.StackTrace);
            return new HttpProxyResponse
            {
                Success        = false
                , ErrorMessage = inner.Message
            };
        }
        catch (Exception ex)
        {
            FlushSessionState(session);
            LogInfo(ResourceStrings.fqv(-1226068762) + ex.GetType().Name + ResourceStrings.fqv(-1226068985) + ex.Message + ResourceStrings.fqv(-1226133717) + ex.StackTrace);
            return new HttpProxyResponse
            {
                Success        = false
                , ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// A null request throws. A blank Url returns a failed response that still echoes the caller's
    /// DownloadId. Only AggregateException is caught around Result.
    /// </summary>
    public HttpDownloadBridgeResponse DownloadHttpFile(HttpDownloadBridgeRequest request, int timeoutMs = 60000)
    {
        if (request == null)
        {
            throw new ArgumentNullException(ResourceStrings.fqv(-1226068931));
        }

        if (string.IsNullOrWhiteSpace(request.Url))
        {
            return new HttpDownloadBridgeResponse
            {
                Success        = false
                , ErrorMessage = ResourceStrings.fqv(-1226069579)
                , DownloadId   = request.DownloadId
            };
        }

        try
        {
            return Task.Run(() => DownloadFileAsync(request, timeoutMs)).Result;
        }
        catch (AggregateException aggregateException)
        {
            Exception inner = aggregateException.InnerException ?? aggregateException;
            LogInfo(ResourceStrings.fqv(-1226068942) + inner.Message);
            return new HttpDownloadBridgeResponse
            {
                Success        = false
                , ErrorMessage = inner.Message
                , DownloadId   = request.DownloadId
            };
        }
    }

    /// <summary>
    /// Both the URL and the local file are checked before any network work. A blank path and a
    /// missing file give the same error text.
    /// </summary>
    public HttpUploadBridgeResponse UploadHttpFile(HttpUploadBridgeRequest request, int timeoutMs = 60000)
    {
        if (request == null)
        {
            throw new ArgumentNullException(ResourceStrings.fqv(-1226068910));
        }

        if (string.IsNullOrWhiteSpace(request.Url))
        {
            return new HttpUploadBridgeResponse
            {
                Success        = false
                , ErrorMessage = ResourceStrings.fqv(-1226069579)
                , UploadId     = request.UploadId
            };
        }

        if (string.IsNullOrWhiteSpace(request.FilePath) || !File.Exists(request.FilePath))
        {
            return new HttpUploadBridgeResponse
            {
                Success        = false
                , ErrorMessage = ResourceStrings.fqv(-1226083787)
                , UploadId     = request.UploadId
            };
        }

        try
        {
            return Task.Run(() => UploadFileAsync(request, timeoutMs)).Result;
        }
        catch (AggregateException aggregateException)
        {
            Exception inner = aggregateException.InnerException ?? aggregateException;
            return new HttpUploadBridgeResponse
            {
                Success        = false
                , ErrorMessage = inner.Message
                , UploadId     = request.UploadId
            };
        }
    }

    /// <summary>
    /// Returns null for a blank or unresolvable URL, a non-success status or any exception, so
    /// callers cannot tell these cases apart.
    /// </summary>
    public byte[] GetBytes(string url, int timeoutMs = 30000)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        try
        {
            return Task.Run(() => FetchBytesAsync(url, timeoutMs)).Result;
        }
        catch (AggregateException aggregateException)
        {
            Exception inner = aggregateException.InnerException ?? aggregateException;
            LogInfo(ResourceStrings.fqv(-1226068921) + inner.Message);
            return null;
        }
        catch (Exception ex)
        {
            LogInfo(ResourceStrings.fqv(-1226068921) + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Passes a null session, so MarkLoginExpired and SetPromptPayload raise DrareriaSessionEvents
    /// immediately during the call. Exceptions from SendProxyRequestAsync reach the awaiting caller
    /// instead of being turned into a response.
    /// </summary>
    public async Task<HttpProxyResponse> SendHttpRequestAsync(HttpProxyRequest request, int timeoutMs = 30000)
    {
        if (request == null)
        {
            throw new ArgumentNullException(ResourceStrings.fqv(-1226112268));
        }

        if (string.IsNullOrWhiteSpace(request.Url))
        {
            return new HttpProxyResponse
            {
                Success        = false
                , ErrorMessage = ResourceStrings.fqv(-1226069579)
            };
        }

        return await SendProxyRequestAsync(request, timeoutMs, null).ConfigureAwait(false);
    }

    /// <summary>
    /// No argument checks here. DownloadFileAsync's own blank-URL check returns a failed response
    /// carrying a generated DownloadId.
    /// </summary>
    public Task<HttpDownloadBridgeResponse> DownloadHttpFileAsync(HttpDownloadBridgeRequest request, int timeoutMs = 60000)
    {
        return DownloadFileAsync(request, timeoutMs);
    }

    public Task<HttpUploadBridgeResponse> UploadHttpFileAsync(HttpUploadBridgeRequest request, int timeoutMs = 60000)
    {
        return UploadFileAsync(request, timeoutMs);
    }

    /// <summary>
    /// A blank URL gives null, because FetchBytesAsync returns null when ResolveUrl yields nothing.
    /// </summary>
    public Task<byte[]> GetBytesAsync(string url, int timeoutMs = 30000)
    {
        return FetchBytesAsync(url, timeoutMs);
    }

    /// <summary>
    /// Uses ResponseHeadersRead so the body is not buffered. On success the Stream and Response are
    /// returned open and the caller must dispose them. This path has no proxy fallback and no 20001
    /// retry; only an HTTP 401 status raises the login-expired event.
    /// </summary>
    public async Task<HttpProxyStreamResponse> OpenStreamAsync(HttpProxyRequest request, int timeoutMs = 30000)
    {
        if (request == null)
        {
            throw new ArgumentNullException(ResourceStrings.fqv(-1226112268));
        }

        if (string.IsNullOrWhiteSpace(request.Url))
        {
            return new HttpProxyStreamResponse
            {
                Success        = false
                , ErrorMessage = ResourceStrings.fqv(-1226069579)
            };
        }

        string url = ResolveUrl(request.Url);
        if (string.IsNullOrWhiteSpace(url))
        {
            return new HttpProxyStreamResponse
            {
                Success        = false
                , ErrorMessage = ResourceStrings.fqv(-1226100196)
            };
        }

        HttpMethod method      = ParseMethod(request.Method);
        string     accessToken = sessionProvider.AccessToken;
        LogDebug(ResourceStrings.fqv(-1226069598) + (request.Method ?? ResourceStrings.fqv(-1226171741)) + ResourceStrings.fqv(-1226146809) + request.Url);
        // The timeout covers the send only until headers arrive. The source is disposed when this
        // method returns, so reading the returned stream afterwards is not bounded by it.
        using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(NormalizeTimeout(timeoutMs)))
        {
            using (HttpRequestMessage httpRequest = BuildRequest(method, url, request.Headers, request.Body, accessToken))
            {
                try
                {
                    HttpResponseMessage response = await httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource.Token).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // On failure the response is read and disposed here. The error text
                        // prefers the message found by ExtractErrorMessage; otherwise it is a
                        // prefix plus the code, so a 404 gives the prefix followed by "404".
                        int    statusCode = (int)response.StatusCode;
                        string body       = await ReadBodyAsync(response).ConfigureAwait(false);
                        response.Dispose();
                        string errorMessage = ExtractErrorMessage(body) ?? ResourceStrings.fqv(-1226069563) + statusCode.ToString();
                        // A 401 raises login expiry directly, because OpenStreamAsync has no
                        // RequestSessionState to record it in.
                        if (statusCode == 401)
                        {
                            LogInfo(ResourceStrings.fqv(-1226069511));
                            DrareriaSessionEvents.RaiseLoginExpired();
                        }

                        // Elapsed time is logged as 0 because this path keeps no stopwatch.
                        LogRequest(method.ToString(), request.Url, statusCode, 0L, body?.Length, errorMessage);
                        return new HttpProxyStreamResponse
                        {
                            Success        = false
                            , StatusCode   = statusCode
                            , ErrorMessage = errorMessage
                        };
                    }

                    Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    LogInfo(string.Format(ResourceStrings.fqv(-1226069682), request.Url, response.StatusCode));
                    return new HttpProxyStreamResponse
                    {
                        Success      = true
                        , StatusCode = (int)response.StatusCode
                        , Stream     = stream
                        , Response   = response
                    };
                }
                catch (Exception ex)
                {
                    // Timeouts surface here as cancellation exceptions and are reported like any
                    // network failure, with only the message and no status code.
                    LogInfo(ResourceStrings.fqv(-1226069654) + ex.Message);
                    return new HttpProxyStreamResponse
                    {
                        Success        = false
                        , ErrorMessage = ex.Message
                    };
                }
            }
        }
    }

    /// <summary>
    /// Fetches a whole body into memory through the primary client only, with no proxy fallback and
    /// no token retry.
    /// </summary>
    private async Task<byte[]> FetchBytesAsync(string url, int timeoutMs)
    {
        string resolvedUrl = ResolveUrl(url);
        if (string.IsNullOrWhiteSpace(resolvedUrl))
        {
            return null;
        }

        Stopwatch stopwatch         = Stopwatch.StartNew();
        int       normalizedTimeout = NormalizeTimeout(timeoutMs);
        string    accessToken       = sessionProvider.AccessToken;
        try
        {
            using (HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, resolvedUrl))
            {
                if (!string.IsNullOrWhiteSpace(accessToken) && IsApiUrl(resolvedUrl))
                {
                    httpRequest.Headers.Authorization = new AuthenticationHeaderValue(ResourceStrings.fqv(-1226153142), accessToken);
                    httpRequest.Headers.TryAddWithoutValidation(ResourceStrings.fqv(-1226069918), accessToken);
                }

                using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(normalizedTimeout))
                {
                    using (HttpResponseMessage response = await httpClient.SendAsync(httpRequest, cancellationTokenSource.Token).ConfigureAwait(false))
                    {
                        // A non-2xx status throws here and the catch below handles it, so a 404 is
                        // logged with status 0 and the exception text, and null is returned.
                        response.EnsureSuccessStatusCode();
                        byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        stopwatch.Stop();
                        // The log uses the caller's url, not resolvedUrl, in both the success and
                        // failure entries.
                        LogRequest(ResourceStrings.fqv(-1226171741), url, (int)response.StatusCode, stopwatch.ElapsedMilliseconds, bytes?.Length, null);
                        return bytes;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogRequest(ResourceStrings.fqv(-1226171741), url, 0, stopwatch.ElapsedMilliseconds, null, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Main request/reply path. It resolves the URL, sends with the current token, converts the
    /// reply, checks the JSON error code, refreshes the token at most once, lets HandleErrorCode
    /// record outcomes and logs the result. session is null for async callers, and session outcomes
    /// are then raised at once.
    /// </summary>
    private async Task<HttpProxyResponse> SendProxyRequestAsync(HttpProxyRequest request, int timeoutMs, RequestSessionState session)
    {
        Stopwatch stopwatch  = Stopwatch.StartNew();
        string    methodName = request.Method ?? ResourceStrings.fqv(-1226171741);
        string    url        = ResolveUrl(request.Url);
        if (string.IsNullOrWhiteSpace(url))
        {
            return new HttpProxyResponse
            {
                Success        = false
                , ErrorMessage = ResourceStrings.fqv(-1226100196)
            };
        }

        HttpMethod method            = ParseMethod(request.Method);
        int        normalizedTimeout = NormalizeTimeout(timeoutMs);
        string     accessToken       = sessionProvider.AccessToken;
        // The request body is cut to 5000 characters before it is logged.
        LogDebug(ResourceStrings.fqv(-1226069365) + methodName + ResourceStrings.fqv(-1226146809) + request.Url + ResourceStrings.fqv(-1226146809) + Truncate(request.Body, 5000));

        // Each attempt builds a new HttpRequestMessage because one message cannot be sent twice.
        // Only exceptions that IsProxyFailure matches fall through to the direct client; any other
        // exception propagates out of SendProxyRequestAsync. The fallback gets a fresh timeout, so
        // an attempt can take up to twice normalizedTimeout.
        async Task<HttpResponseMessage> SendWithTokenAsync(string token)
        {
            HttpRequestMessage httpRequest = BuildRequest(method, url, request.Headers, request.Body, token);
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(normalizedTimeout))
            {
                try
                {
                    return await httpClient.SendAsync(httpRequest, cancellationTokenSource.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsProxyFailure(ex))
                {
                }

                LogInfo(ResourceStrings.fqv(-1226070010) + url + ResourceStrings.fqv(-1226069970));
                using (HttpRequestMessage directRequest = BuildRequest(method, url, request.Headers, request.Body, token))
                {
                    using (CancellationTokenSource directCancellationTokenSource = new CancellationTokenSource(normalizedTimeout))
                    {
                        return await directHttpClient.SendAsync(directRequest, directCancellationTokenSource.Token).ConfigureAwait(false);
                    }
                }
            }
        }

        // The first attempt uses the token that was read when this method started.
        HttpResponseMessage httpResponse = await SendWithTokenAsync(accessToken).ConfigureAwait(false);
        HttpProxyResponse   result       = await ToProxyResponseAsync(httpResponse).ConfigureAwait(false);
        // The JSON error code in the body decides this, whatever the HTTP status. A body that is
        // not JSON or has no code skips the refresh.
        if (TryReadErrorCode(result.Body, out int errorCode) && errorCode == 20001)
        {
            // Sampled before the refresh and Reset calls. It decides below whether
            // MarkLoginExpired runs.
            bool hadActiveSession = sessionProvider.HasActiveSession;
            // Repeats the condition BuildRequest uses for attaching the token. It is used only in
            // the log line.
            bool tokenAttached    = !string.IsNullOrWhiteSpace(accessToken) && IsApiUrl(url);
            LogInfo(string.Format(ResourceStrings.fqv(-1226069376), url, tokenAttached, !string.IsNullOrWhiteSpace(accessToken)));
            // A blank result takes the else branch, which does not retry.
            string refreshedToken = await textReader.ReadTextAsync(url, true).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(refreshedToken))
            {
                // The retry also goes through SendWithTokenAsync, so proxy fallback applies to it
                // too. Both httpResponse and result are replaced.
                httpResponse = await SendWithTokenAsync(refreshedToken).ConfigureAwait(false);
                result       = await ToProxyResponseAsync(httpResponse).ConfigureAwait(false);
                LogInfo(string.Format(ResourceStrings.fqv(-1226069272), result.StatusCode));
                // If the refreshed token is also rejected, textReader is reset, expiry is marked
                // only when a session had been active, and the result is rewritten.
                if (TryReadErrorCode(result.Body, out int retryErrorCode) && retryErrorCode == 20001)
                {
                    SilverUtil.Logging.LocalLogger.Warn(ResourceStrings.fqv(-1226069503), ResourceStrings.fqv(-1226069460), string.Empty, 0);
                    try
                    {
                        // A failing Reset is logged and not rethrown, so the 502 rewrite below
                        // still happens.
                        textReader.Reset();
                    }
                    catch (Exception ex)
                    {
                        SilverUtil.Logging.LocalLogger.Warn(ResourceStrings.fqv(-1226069503), ResourceStrings.fqv(-1226069392) + ex.GetType().Name + ResourceStrings.fqv(-1226174468) + ex.Message, string.Empty, 0);
                    }

                    if (hadActiveSession)
                    {
                        MarkLoginExpired(session);
                    }

                    // Only StatusCode and Body change. Success keeps the value
                    // ToProxyResponseAsync derived from the real HTTP status, and HandleErrorCode
                    // below parses the substituted body, not the server's.
                    result.StatusCode = 502;
                    result.Body       = ResourceStrings.fqv(-1226069105);
                }
            }
            else
            {
                // No replacement token: the same expiry handling and 502 rewrite, but textReader
                // is not reset.
                SilverUtil.Logging.LocalLogger.Warn(ResourceStrings.fqv(-1226069503), ResourceStrings.fqv(-1226069052), string.Empty, 0);
                if (hadActiveSession)
                {
                    MarkLoginExpired(session);
                }

                result.StatusCode = 502;
                result.Body       = ResourceStrings.fqv(-1226069234);
            }
        }

        // Runs on the final result. This is where 40301 produces a prompt payload and a 20001
        // still present in the final body marks expiry.
        HandleErrorCode(result, session);
        LogDebug(string.Format(ResourceStrings.fqv(-1226069173),
            methodName,
            request.Url,
            result.StatusCode,
            FormatBodyForLog(request.Url, result.Body)));
        stopwatch.Stop();
        LogRequest(methodName,
            request.Url,
            result.StatusCode,
            stopwatch.ElapsedMilliseconds,
            result.Body?.Length,
            result.Success ? null : result.ErrorMessage);
        return result;
    }

    /// <summary>
    /// Streams a GET response to disk, reporting progress through DownloadProgressChanged. Every
    /// response and notification carries the same downloadId.
    /// </summary>
    private async Task<HttpDownloadBridgeResponse> DownloadFileAsync(HttpDownloadBridgeRequest request, int timeoutMs)
    {
        // A missing id gets a new GUID formatted with a resource format string; a supplied id is
        // trimmed.
        string downloadId = string.IsNullOrWhiteSpace(request.DownloadId) ? Guid.NewGuid().ToString(ResourceStrings.fqv(-1226176399)) : request.DownloadId.Trim();
        string url        = ResolveUrl(request.Url);
        if (string.IsNullOrWhiteSpace(url))
        {
            return new HttpDownloadBridgeResponse
            {
                Success        = false
                , ErrorMessage = ResourceStrings.fqv(-1226100196)
                , DownloadId   = downloadId
            };
        }

        string targetPath;
        try
        {
            // Path building can throw, for example when Path.Combine is given illegal characters.
            // That is reported as a failed response before any network work.
            targetPath = ResolveTargetPath(request, url);
        }
        catch (Exception ex)
        {
            return new HttpDownloadBridgeResponse
            {
                Success        = false
                , ErrorMessage = ex.Message
                , DownloadId   = downloadId
            };
        }

        LogInfo(ResourceStrings.fqv(-1226069930) + downloadId + ResourceStrings.fqv(-1226069891) + url + ResourceStrings.fqv(-1226069903) + targetPath);
        Stopwatch stopwatch         = Stopwatch.StartNew();
        string    accessToken       = sessionProvider.AccessToken;
        int       normalizedTimeout = NormalizeTimeout(timeoutMs);
        try
        {
            using (HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (!string.IsNullOrWhiteSpace(accessToken) && IsApiUrl(url))
                {
                    httpRequest.Headers.Authorization = new AuthenticationHeaderValue(ResourceStrings.fqv(-1226153142), accessToken);
                    httpRequest.Headers.TryAddWithoutValidation(ResourceStrings.fqv(-1226069918), accessToken);
                }

                // Caller headers are added after the token headers. Unlike BuildRequest, entries
                // with null values are skipped rather than sent empty, and no header name is
                // filtered out.
                if (request.Headers != null)
                {
                    foreach (KeyValuePair<string, string> header in request.Headers)
                    {
                        if (!string.IsNullOrWhiteSpace(header.Key) && header.Value != null)
                        {
                            httpRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }
                }

                using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(normalizedTimeout))
                {
                    // ResponseHeadersRead lets the body be copied to the file in chunks instead of
                    // being buffered in memory first.
                    using (HttpResponseMessage response = await httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource.Token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            // Only the first 256 characters of an error body go into the message;
                            // a 1000-character error page keeps characters 0 to 255.
                            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            return new HttpDownloadBridgeResponse
                            {
                                Success        = false
                                , ErrorMessage = string.Format(ResourceStrings.fqv(-1226069623), (int)response.StatusCode, body?.Substring(0, Math.Min(body.Length, 256)))
                                , DownloadId   = downloadId
                            };
                        }

                        // ContentLength is null for responses without a declared length, and then
                        // no intermediate progress events are raised.
                        long? totalBytes = response.Content.Headers.ContentLength;
                        // Creates the parent folder. When GetDirectoryName returns null, as for a
                        // root path, a fixed resource value is used instead.
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath)) ?? ResourceStrings.fqv(-1226098454));
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            // File.Create overwrites any existing file at targetPath.
                            using (FileStream fileStream = File.Create(targetPath))
                            {
                                byte[] buffer        = new byte[8192];
                                long   bytesReceived = 0L;
                                while (true)
                                {
                                    int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                                    if (bytesRead <= 0)
                                    {
                                        break;
                                    }

                                    await fileStream.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(false);
                                    bytesReceived += bytesRead;
                                    if (totalBytes.HasValue && totalBytes.Value > 0L)
                                    {
                                        // Computed in long arithmetic: 4096 of 16384 bytes gives
                                        // 409600 / 16384 = 25. If the server sends more than it
                                        // declared, the value can exceed 100, and
                                        // RaiseDownloadNotification then picks its completion
                                        // event name.
                                        int percentage = (int)(bytesReceived * 100L / totalBytes.Value);
                                        RaiseDownloadNotification(downloadId, url, targetPath, bytesReceived, totalBytes.Value, percentage, null);
                                    }
                                }
                            }
                        }

                        // The length is read from disk after both streams are closed. The final
                        // event therefore reports that size as both received and total at 100
                        // percent, even when ContentLength was absent.
                        long fileSize = new FileInfo(targetPath).Length;
                        stopwatch.Stop();
                        RaiseDownloadNotification(downloadId, url, targetPath, fileSize, fileSize, 100, null);
                        LogRequest(ResourceStrings.fqv(-1226171741), request.Url, (int)response.StatusCode, stopwatch.ElapsedMilliseconds, fileSize, null);
                        return new HttpDownloadBridgeResponse
                        {
                            Success         = true
                            , DownloadId    = downloadId
                            , SavedFilePath = targetPath
                            , FileSizeBytes = fileSize
                        };
                    }
                }
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // The failure event has 0 bytes received and null total and percentage, which makes
            // RaiseDownloadNotification choose its error event name.
            RaiseDownloadNotification(downloadId, url, targetPath, 0L, null, null, ex.Message);
            LogRequest(ResourceStrings.fqv(-1226171741), request.Url, 0, stopwatch.ElapsedMilliseconds, null, ex.Message);
            return new HttpDownloadBridgeResponse
            {
                Success        = false
                , ErrorMessage = ex.Message
                , DownloadId   = downloadId
            };
        }
    }

    /// <summary>
    /// Reads the whole file into memory and sends it as a multipart POST through the primary
    /// client. Success follows the HTTP status, and the response body is returned in both cases.
    /// </summary>
    private async Task<HttpUploadBridgeResponse> UploadFileAsync(HttpUploadBridgeRequest request, int timeoutMs)
    {
        string uploadId = string.IsNullOrWhiteSpace(request.UploadId) ? Guid.NewGuid().ToString(ResourceStrings.fqv(-1226176399)) : request.UploadId.Trim();
        string url      = ResolveUrl(request.Url);
        if (string.IsNullOrWhiteSpace(url))
        {
            return new HttpUploadBridgeResponse
            {
                Success        = false
                , ErrorMessage = ResourceStrings.fqv(-1226100196)
                , UploadId     = uploadId
            };
        }

        Stopwatch stopwatch         = Stopwatch.StartNew();
        int       normalizedTimeout = NormalizeTimeout(timeoutMs);
        string    accessToken       = sessionProvider.AccessToken;
        try
        {
            using (MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent())
            {
                string           fileName         = Path.GetFileName(request.FilePath);
                // File.ReadAllBytes loads the entire file, so the upload size is limited by
                // available memory.
                ByteArrayContent byteArrayContent = new ByteArrayContent(File.ReadAllBytes(request.FilePath));
                // A blank FileFieldName falls back to a fixed resource value for the file part's
                // field name.
                string           fieldName        = string.IsNullOrWhiteSpace(request.FileFieldName) ? ResourceStrings.fqv(-1226161955) : request.FileFieldName;
                multipartFormDataContent.Add(byteArrayContent, fieldName, fileName);
                if (request.FormFields != null)
                {
                    foreach (KeyValuePair<string, string> formField in request.FormFields)
                    {
                        if (!string.IsNullOrWhiteSpace(formField.Key) && formField.Value != null)
                        {
                            // Form fields follow the file part in the multipart body. Entries with
                            // a blank key or a null value are left out.
                            multipartFormDataContent.Add(new StringContent(formField.Value), formField.Key);
                        }
                    }
                }

                using (HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Post, url) { Content = multipartFormDataContent })
                {
                    if (!string.IsNullOrWhiteSpace(accessToken) && IsApiUrl(url))
                    {
                        httpRequest.Headers.Authorization = new AuthenticationHeaderValue(ResourceStrings.fqv(-1226153142), accessToken);
                        httpRequest.Headers.TryAddWithoutValidation(ResourceStrings.fqv(-1226069918), accessToken);
                    }

                    if (request.Headers != null)
                    {
                        foreach (KeyValuePair<string, string> header in request.Headers)
                        {
                            if (!string.IsNullOrWhiteSpace(header.Key) && header.Value != null)
                            {
                                httpRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
                            }
                        }
                    }

                    using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(normalizedTimeout))
                    {
                        using (HttpResponseMessage response = await httpClient.SendAsync(httpRequest, cancellationTokenSource.Token).ConfigureAwait(false))
                        {
                            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            stopwatch.Stop();
                            LogRequest(ResourceStrings.fqv(-1226176374), request.Url, (int)response.StatusCode, stopwatch.ElapsedMilliseconds, body?.Length, response.IsSuccessStatusCode ? null : string.Format(ResourceStrings.fqv(-1226068854), (int)response.StatusCode));
                            // FileSizeBytes re-reads the file's length from disk after the send,
                            // not from the bytes that were read.
                            return new HttpUploadBridgeResponse
                            {
                                Success         = response.IsSuccessStatusCode
                                , UploadId      = uploadId
                                , StatusCode    = (int)response.StatusCode
                                , ResponseBody  = body
                                , FileSizeBytes = new FileInfo(request.FilePath).Length
                            };
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogRequest(ResourceStrings.fqv(-1226176374), request.Url, 0, stopwatch.ElapsedMilliseconds, null, ex.Message);
            return new HttpUploadBridgeResponse
            {
                Success        = false
                , ErrorMessage = ex.Message
                , UploadId     = uploadId
            };
        }
    }

    private static string ResolveUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        url = url.Trim();
        Uri uri;
        if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            return url;
        }

        return DrareriaEnvironment.Combine(url);
    }

    /// <summary>
    /// Decides whether token headers are attached. Three tests are tried in order: an ordinal
    /// prefix match on a resource value, a case-insensitive prefix match on ApiBaseUrl, then a
    /// case-insensitive substring anywhere in the URL.
    /// </summary>
    private static bool IsApiUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (url.StartsWith(ResourceStrings.fqv(-1226142187), StringComparison.Ordinal))
        {
            return true;
        }

        string apiBaseUrl = DrareriaEnvironment.ApiBaseUrl;
        if (!string.IsNullOrWhiteSpace(apiBaseUrl) && url.StartsWith(apiBaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return url.IndexOf(ResourceStrings.fqv(-1226068881), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// A blank method gives GET. A case-insensitive match on one resource value gives
    /// HttpMethod.Post. Anything else is trimmed and uppercased, so "patch" becomes PATCH, and a
    /// token HttpMethod rejects with FormatException falls back to GET.
    /// </summary>
    private static HttpMethod ParseMethod(string method)
    {
        if (string.IsNullOrWhiteSpace(method))
        {
            return HttpMethod.Get;
        }

        if (string.Equals(method, ResourceStrings.fqv(-1226176374), StringComparison.OrdinalIgnoreCase))
        {
            return HttpMethod.Post;
        }

        try
        {
            return new HttpMethod(method.Trim().ToUpperInvariant());
        }
        catch (FormatException)
        {
            return HttpMethod.Get;
        }
    }

    /// <summary>
    /// Clamps to the range 1000 to 120000 ms: null or values at or below 0 become 30000, 500
    /// becomes 1000, and 300000 becomes 120000.
    /// </summary>
    private static int NormalizeTimeout(int? timeoutMs)
    {
        int timeout = timeoutMs ?? 30000;
        if (timeout <= 0)
        {
            timeout = 30000;
        }

        if (timeout < 1000)
        {
            timeout = 1000;
        }

        if (timeout > 120000)
        {
            timeout = 120000;
        }

        return timeout;
    }

    /// <summary>
    /// Token headers are added first. Caller headers follow, except the one named by the resource
    /// value that later sets the content media type, because that header belongs on the content,
    /// not on the request.
    /// </summary>
    private static HttpRequestMessage BuildRequest(HttpMethod method, string url, Dictionary<string, string> headers, string body, string accessToken)
    {
        HttpRequestMessage request = new HttpRequestMessage(method, url);
        if (!string.IsNullOrWhiteSpace(accessToken) && IsApiUrl(url))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(ResourceStrings.fqv(-1226153142), accessToken);
            request.Headers.TryAddWithoutValidation(ResourceStrings.fqv(-1226069918), accessToken);
        }

        if (headers != null)
        {
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (!string.IsNullOrWhiteSpace(header.Key))
                {
                    // A null header value is sent as an empty string, unlike the download and
                    // upload paths, which skip it.
                    string value = header.Value ?? string.Empty;
                    if (!string.Equals(header.Key, ResourceStrings.fqv(-1226153206), StringComparison.OrdinalIgnoreCase))
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, value);
                    }
                }
            }
        }

        // A body is attached whenever it is non-blank, whatever the method. A POST always gets
        // content, and with a blank body that content is an empty string.
        if (string.IsNullOrWhiteSpace(body) && method != HttpMethod.Post)
        {
            return request;
        }

        StringContent stringContent = new StringContent(body ?? string.Empty, Encoding.UTF8);
        string contentType;
        // This lookup uses the caller dictionary's own comparer. A key in a different case can be
        // skipped above, where the comparison ignores case, yet missed here, which leaves the
        // default media type.
        if (headers != null && headers.TryGetValue(ResourceStrings.fqv(-1226153206), out contentType) && !string.IsNullOrWhiteSpace(contentType))
        {
            MediaTypeHeaderValue parsed;
            if (MediaTypeHeaderValue.TryParse(contentType, out parsed))
            {
                stringContent.Headers.ContentType = parsed;
            }
            else
            {
                // A value that does not parse gets the same default media type and charset as a
                // missing value.
                stringContent.Headers.ContentType = new MediaTypeHeaderValue(ResourceStrings.fqv(-1226153161))
                {
                    CharSet = ResourceStrings.fqv(-1226068584)
                };
            }
        }
        else
        {
            stringContent.Headers.ContentType = new MediaTypeHeaderValue(ResourceStrings.fqv(-1226153161))
            {
                CharSet = ResourceStrings.fqv(-1226068584)
            };
        }

        request.Content = stringContent;
        return request;
    }

    /// <summary>
    /// Copies the status and success flag, reads the body as a string, leaving it null if reading
    /// fails, and flattens headers into a case-insensitive dictionary. Multiple values are joined
    /// with a resource separator, and a content header overwrites a response header with the same
    /// name.
    /// </summary>
    private static async Task<HttpProxyResponse> ToProxyResponseAsync(HttpResponseMessage response)
    {
        HttpProxyResponse result = new HttpProxyResponse
        {
            StatusCode = (int)response.StatusCode
            , Success  = response.IsSuccessStatusCode
        };

        try
        {
            result.Body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch
        {
            result.Body = null;
        }

        Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers)
        {
            headers[header.Key] = string.Join(ResourceStrings.fqv(-1226103534), header.Value ?? new string[0]);
        }

        if (response.Content != null)
        {
            foreach (KeyValuePair<string, IEnumerable<string>> header in response.Content.Headers)
            {
                headers[header.Key] = string.Join(ResourceStrings.fqv(-1226103534), header.Value ?? new string[0]);
            }
        }

        result.Headers = headers;
        return result;
    }

    /// <summary>
    /// Returns null rather than throwing when the body cannot be read, so error handling in
    /// OpenStreamAsync can continue.
    /// </summary>
    private static async Task<string> ReadBodyAsync(HttpResponseMessage response)
    {
        try
        {
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries one JSON key and then a second. It returns null for a blank body, for JSON that is not
    /// an object, for a parse failure, or when neither key has a non-blank string.
    /// </summary>
    private static string ExtractErrorMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            JObject json    = JObject.Parse(body);
            string  message = json.Value<string>(ResourceStrings.fqv(-1226151135));
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }

            string fallback = json.Value<string>(ResourceStrings.fqv(-1226164395));
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Reads the error code of a reply envelope; false when the body is not JSON or has no numeric
    /// code.
    /// </summary>
    private static bool TryReadErrorCode(string body, out int errorCode)
    {
        errorCode = 0;
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        try
        {
            // A missing or null field yields a null code, so the method returns false with
            // errorCode 0. A value that cannot be converted throws and also returns false.
            int? code = JObject.Parse(body).Value<int?>(ResourceStrings.fqv(-1226164381));
            errorCode = code.GetValueOrDefault();
            return code.HasValue;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Acts on two codes only: 20001 marks expiry, and 40301 sets the payload built by
    /// PromptDialogPayload.CreatePointsFallback(false). Both go through the session helpers, so
    /// synchronous callers get the events after their call returns.
    /// </summary>
    private static void HandleErrorCode(HttpProxyResponse response, RequestSessionState session)
    {
        if (response == null || !TryReadErrorCode(response.Body, out int errorCode))
        {
            return;
        }

        if (errorCode == 20001)
        {
            LogInfo(ResourceStrings.fqv(-1226068596));
            MarkLoginExpired(session);
        }
        else if (errorCode == 40301)
        {
            LogInfo(ResourceStrings.fqv(-1226068524));
            SetPromptPayload(session, PromptDialogPayload.CreatePointsFallback(false));
        }
    }

    /// <summary>
    /// Matches when the exception, or any exception in its InnerException chain, is an
    /// UnauthorizedAccessException or has a message containing either resource value. The first is
    /// compared case-sensitively and the second case-insensitively. The recursion stops when
    /// InnerException is null.
    /// </summary>
    private static bool IsProxyFailure(Exception exception)
    {
        if (exception == null)
        {
            return false;
        }

        if (exception is UnauthorizedAccessException)
        {
            return true;
        }

        string message = exception.Message ?? string.Empty;
        if (message.Contains(ResourceStrings.fqv(-1226068709)) || message.IndexOf(ResourceStrings.fqv(-1226068726), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return IsProxyFailure(exception.InnerException);
    }

    private static string ResolveTargetPath(HttpDownloadBridgeRequest request, string url)
    {
        if (!string.IsNullOrWhiteSpace(request.TargetFilePath))
        {
            return request.TargetFilePath;
        }

        string directory = !string.IsNullOrWhiteSpace(request.SaveDirectory) ? request.SaveDirectory : Path.Combine(Path.GetTempPath(), ResourceStrings.fqv(-1226068685));
        string fileName;
        if (!string.IsNullOrWhiteSpace(request.PreferredFileName))
        {
            fileName = request.PreferredFileName;
        }
        else
        {
            try
            {
                fileName = Path.GetFileName(new Uri(url).AbsolutePath);
            }
            catch
            {
                fileName = null;
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = ResourceStrings.fqv(-1226068645);
            }
        }

        return Path.Combine(directory, fileName);
    }

    /// <summary>
    /// The event name comes from the arguments: any error message picks the error name, and
    /// otherwise percentage &gt;= 100 picks the completion name. A null percentage compares false
    /// and picks the progress name. A null bytesReceived is reported as 0.
    /// </summary>
    private void RaiseDownloadNotification(string downloadId, string url, string targetFilePath, long? bytesReceived, long? totalBytes, int? percentage, string errorMessage)
    {
        HttpDownloadNotification notification = new HttpDownloadNotification();
        if (errorMessage == null)
        {
            notification.EventName = percentage >= 100 ? ResourceStrings.fqv(-1226068629) : ResourceStrings.fqv(-1226068664);
        }
        else
        {
            notification.EventName = ResourceStrings.fqv(-1226068339);
        }

        notification.DownloadId         = downloadId;
        notification.Url                = url;
        notification.TargetFilePath     = targetFilePath;
        notification.BytesReceived      = bytesReceived.GetValueOrDefault();
        notification.TotalBytes         = totalBytes;
        notification.ProgressPercentage = percentage;
        notification.ErrorMessage       = errorMessage;
        notification.Timestamp          = DateTimeOffset.UtcNow;
        HttpDownloadNotificationEventArgs e = new HttpDownloadNotificationEventArgs(notification);
        // The delegate is read once by the null-conditional call, so a handler that unsubscribes
        // at the same moment cannot cause a null invocation.
        DownloadProgressChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Info and debug helpers write under the same resource-named category that LogRequest and the
    /// warnings use.
    /// </summary>
    private static void LogInfo(string message)
    {
        SilverUtil.Logging.LocalLogger.Write(ResourceStrings.fqv(-1226069503), message, LogLevel.Info, string.Empty, 0);
    }

    private static void LogDebug(string message)
    {
        SilverUtil.Logging.LocalLogger.Write(ResourceStrings.fqv(-1226069503), message, LogLevel.Debug, string.Empty, 0);
    }

    /// <summary>
    /// A null text gives a placeholder. A longer text keeps maxLength characters plus a suffix, so
    /// 6000 characters with a limit of 5000 keep the first 5000.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        if (text == null)
        {
            return ResourceStrings.fqv(-1226150758);
        }

        if (text.Length <= maxLength)
        {
            return text;
        }

        return text.Substring(0, maxLength) + ResourceStrings.fqv(-1226151069);
    }

    /// <summary>
    /// For URLs that IsBinaryContent accepts, only the body length is logged, between two resource
    /// strings. Other bodies are cut at 5000 characters.
    /// </summary>
    internal static string FormatBodyForLog(string url, string body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return ResourceStrings.fqv(-1226150758);
        }

        if (!IsBinaryContent(url))
        {
            return Truncate(body, 5000);
        }

        return ResourceStrings.fqv(-1226068302) + body.Length.ToString() + ResourceStrings.fqv(-1226068310);
    }

    /// <summary>
    /// Looks for either of two resource substrings, ignoring case. Callers pass the URL as the
    /// caller gave it, not the resolved one.
    /// </summary>
    internal static bool IsBinaryContent(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return false;
        }

        return url.IndexOf(ResourceStrings.fqv(-1226068264), StringComparison.OrdinalIgnoreCase) >= 0 || url.IndexOf(ResourceStrings.fqv(-1226117649), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Logs as a warning when the status is at least 400 or an error is given, so status 0 with an
    /// exception message also warns. A null size is replaced by a placeholder.
    /// </summary>
    private static void LogRequest(string method, string url, int statusCode, long elapsedMs, long? size, string error)
    {
        bool   isFailure = statusCode >= 400 || error != null;
        string sizeText  = size.HasValue ? string.Format(ResourceStrings.fqv(-1226068241), size.Value) : ResourceStrings.fqv(-1226068228);
        string errorText = error != null ? ResourceStrings.fqv(-1226174518) + error : string.Empty;
        string message   = string.Format(ResourceStrings.fqv(-1226068449), method, url, statusCode, elapsedMs, sizeText, errorText);
        if (isFailure)
        {
            SilverUtil.Logging.LocalLogger.Warn(ResourceStrings.fqv(-1226069503), message, string.Empty, 0);
        }
        else
        {
            SilverUtil.Logging.LocalLogger.Info(ResourceStrings.fqv(-1226069503), message, string.Empty, 0);
        }
    }

    /// <summary>
    /// With a session, only the flag is set, so several marks during one call produce one event
    /// when FlushSessionState runs. Without a session, the event is raised at once.
    /// </summary>
    private static void MarkLoginExpired(RequestSessionState session)
    {
        if (session != null)
        {
            session.loginExpired = true;
            return;
        }

        DrareriaSessionEvents.RaiseLoginExpired();
    }

    /// <summary>
    /// With a session, a later payload replaces an earlier one, so at most one prompt is raised per
    /// synchronous call.
    /// </summary>
    private static void SetPromptPayload(RequestSessionState session, PromptDialogPayload payload)
    {
        if (session != null)
        {
            session.promptPayload = payload;
        }
        else
        {
            DrareriaSessionEvents.RaisePromptDialog(payload);
        }
    }

    /// <summary>
    /// Raises login expiry before the prompt dialog when both were recorded. A null session does
    /// nothing.
    /// </summary>
    private static void FlushSessionState(RequestSessionState session)
    {
        if (session == null)
        {
            return;
        }

        if (session.loginExpired)
        {
            DrareriaSessionEvents.RaiseLoginExpired();
        }

        if (session.promptPayload != null)
        {
            DrareriaSessionEvents.RaisePromptDialog(session.promptPayload);
        }
    }

    /// <summary>
    /// Disposing each HttpClient also disposes the handler it was built with, and with it that
    /// handler's cookie container.
    /// </summary>
    public void Dispose()
    {
        httpClient?.Dispose();
        directHttpClient?.Dispose();
    }

    /// <summary>
    /// Per-call holder written by the async work and read by FlushSessionState after Result
    /// returns. A fresh instance is created for each SendHttpRequest call.
    /// </summary>
    private sealed class RequestSessionState
    {
        public bool                loginExpired;
        public PromptDialogPayload promptPayload;
    }
}
