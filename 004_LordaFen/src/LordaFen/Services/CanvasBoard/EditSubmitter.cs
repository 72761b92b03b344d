/*
 * Sends an image-edit request to a remote endpoint and turns the reply into an EditResult. The
 * path depends on what the looked-up operation adapter implements and what the spec sets.
 * SubmitAsync first converts the source image when its format needs it and validates the request.
 * It then takes one of three paths: upload the required images and send a function body through
 * ProxyJsonClient; upload the images, post a job payload and poll the status endpoint; or post a
 * plain payload and parse the reply. FetchBytesAsync turns a finished result into bytes,
 * downloading only for Url results. Network calls go through ResolveClient, which prefers the
 * injected client and otherwise reads the bridge services on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Common;
using SilverUtil.Logging;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>发起在线编辑。默认复用 AttachBridge.Services.Http；测试可注入假 client。</summary>
    public sealed class EditSubmitter
    {
        public const string DefaultLogCategory = "CanvasBoard";
        /// <summary>
        /// Timeout in milliseconds (120000, two minutes) for each request in SendAsync and each
        /// download in FetchBytesAsync; the function path passes its own 15000 instead.
        /// </summary>
        public const int TimeoutMs = 120000;
        /// <summary>
        /// Awaited with 1000 between status polls; it defaults to Task.Delay, and a caller may pass
        /// a delay that completes at once.
        /// </summary>
        private readonly Func<int, Task> _jobPollDelay;

        /// <summary>
        /// May be null, in which case ResolveClient falls back to the bridge services at call time
        /// rather than at construction.
        /// </summary>
        private readonly IDrareriaHttpClient _client;
        /// <summary>
        /// Applied to the source bytes only when the spec's source format requires conversion; if
        /// it is null, such requests throw in PrepareConvertiblesAsync.
        /// </summary>
        private readonly Func<byte[], byte[]> _toPng;
        private readonly string _logCategory;
        private readonly SilverUtil.FileUpload.IOssObjectPutter _putter;

        /// <summary>
        /// Chains to the main constructor with a null client, so every HTTP call resolves its
        /// client from the bridge services.
        /// </summary>
        public EditSubmitter(Func<byte[], byte[]> toPng, string logCategory = DefaultLogCategory,
            SilverUtil.FileUpload.IOssObjectPutter putter = null, Func<int, Task> jobPollDelay = null)
            : this(null, toPng, logCategory, putter, jobPollDelay)
        {
        }

        public EditSubmitter(IDrareriaHttpClient client, Func<byte[], byte[]> toPng,
            string logCategory = DefaultLogCategory, SilverUtil.FileUpload.IOssObjectPutter putter = null,
            Func<int, Task> jobPollDelay = null)
        {
            _client = client;
            _toPng = toPng;
            // A blank or whitespace category is replaced by a fixed string-table value, not by
            // DefaultLogCategory.
            _logCategory = string.IsNullOrWhiteSpace(logCategory) ? StringTable.bgg(-533175100) : logCategory;
            _putter = putter;
            _jobPollDelay = jobPollDelay ?? (ms => Task.Delay(ms));
        }

        public async Task<EditResult> SubmitAsync(EditRequest request, OperationSpec spec)
        {
            // Conversion runs before validation, so the guard sees the converted bytes and the
            // updated mime type.
            await PrepareConvertiblesAsync(request, spec).ConfigureAwait(false);

            GuardResult guard = EditRequestGuard.Validate(request, spec);
            if (!guard.Ok) throw new InvalidOperationException(guard.Reason);

            IOperationAdapter op = OperationAdapters.Find(spec.Id);
            if (op == null)
                throw new InvalidOperationException(StringTable.bgg(-533197612) + request.OperationId + StringTable.bgg(-533197385));
            // A spec may set FunctionName or StatusEndpoint but not both; having both is rejected
            // before any image is uploaded.
            if (!string.IsNullOrWhiteSpace(spec.FunctionName) && !string.IsNullOrWhiteSpace(spec.StatusEndpoint))
                throw new InvalidOperationException(StringTable.bgg(-533197612) + request.OperationId + StringTable.bgg(-533197420));

            // Function path: the adapter must implement IAsyncFunctionAdapter. Images are uploaded
            // to URLs, and the body goes through ProxyJsonClient with a 15000 ms timeout and the
            // resolved client; its reply is wrapped by EditResult.FromTask.
            if (!string.IsNullOrWhiteSpace(spec.FunctionName))
            {
                IAsyncFunctionAdapter functionOp = op as IAsyncFunctionAdapter;
                if (functionOp == null)
                    throw new InvalidOperationException(StringTable.bgg(-533197612) + request.OperationId + StringTable.bgg(-533197187));
                IReadOnlyDictionary<ImageRole, string> functionUrls = await UrlifyAsync(request, spec).ConfigureAwait(false);
                string functionBody = functionOp.BuildSubmitBodyJson(spec, request, functionUrls);
                return EditResult.FromTask(await ProxyJsonClient.SendRequestAsyncCore(
                    spec.Endpoint, functionBody, 15000, ResolveClient()).ConfigureAwait(false));
            }

            // Job path, taken only when no function name is set and the adapter implements
            // IJobSubmitAdapter; it needs a status endpoint to poll.
            IJobSubmitAdapter jobOp = op as IJobSubmitAdapter;
            if (jobOp != null)
            {
                if (string.IsNullOrWhiteSpace(spec.StatusEndpoint))
                    throw new InvalidOperationException(StringTable.bgg(-533197612) + request.OperationId + StringTable.bgg(-533197238));
                IReadOnlyDictionary<ImageRole, string> urls = await UrlifyAsync(request, spec).ConfigureAwait(false);
                string payload = jobOp.BuildSubmitPayloadJson(spec, request, urls);
                IOperationAdapter responseOp = op;
                string submitResponse = await SendAsync(spec.Endpoint, payload).ConfigureAwait(false);
                EditResult submitted = responseOp.ParseResponse(submitResponse);
                // The submit reply may already carry the final image inline or as a URL, in which
                // case no polling happens.
                if (submitted.Kind == EditResultKind.InlineBytes || submitted.Kind == EditResultKind.Url) return submitted;
                // Any kind other than InlineBytes or Url must be a RemoteTask with a task id, or
                // there is nothing to poll.
                if (submitted.Kind != EditResultKind.RemoteTask || string.IsNullOrWhiteSpace(submitted.TaskId))
                    throw new InvalidOperationException(StringTable.bgg(-533197612) + request.OperationId + StringTable.bgg(-533197265));
                // The submit reply is parsed by the adapter's general ParseResponse, while later
                // poll replies go through ReadPollStatus.
                return await PollUntilAsync(submitted.TaskId, spec, jobOp).ConfigureAwait(false);
            }

            // Used for adapters that are neither function nor job adapters: one request with the
            // adapter's payload and no image upload, with the reply parsed directly.
            string body = op.BuildPayloadJson(request);
            string raw = await SendAsync(spec.Endpoint, body).ConfigureAwait(false);
            return op.ParseResponse(raw);
        }

        public async Task<byte[]> FetchBytesAsync(EditResult result)
        {
            if (result == null) return null;
            // InlineBytes results return their bytes with no network call. Null, or any kind other
            // than Url, yields null.
            if (result.Kind == EditResultKind.InlineBytes) { return result.Bytes; }
            if (result.Kind != EditResultKind.Url || string.IsNullOrWhiteSpace(result.Url)) { return null; }
            IDrareriaHttpClient client = ResolveClient();
            if (client == null) throw new InvalidOperationException(StringTable.bgg(-533179012));
            byte[] b = await client.GetBytesAsync(result.Url, TimeoutMs).ConfigureAwait(false);
            // An empty download is treated as a failure rather than returned as an empty array.
            if (b == null || b.Length == 0) throw new InvalidOperationException(StringTable.bgg(-533197674));
            return b;
        }

        /// <summary>
        /// Uploads each image the spec requires, one after another in RequiredImagesOrEmpty order,
        /// and maps its role to the uploaded URL. A required image that is missing or has no bytes
        /// throws with that role's label before later roles are uploaded.
        /// </summary>
        private async Task<IReadOnlyDictionary<ImageRole, string>> UrlifyAsync(EditRequest request, OperationSpec spec)
        {
            Dictionary<ImageRole, string> urls = new Dictionary<ImageRole, string>();
            ImageRole[] roles = spec.RequiredImagesOrEmpty;
            for (int i = 0; i < roles.Length; i++)
            {
                ImageInput image = request.FindImage(roles[i]);
                if (image == null || image.Bytes == null || image.Bytes.Length == 0)
                    throw new InvalidOperationException(StringTable.bgg(-533197059) + EditSubmitter.RoleLabel(roles[i]) + StringTable.bgg(-533197770));
                urls[roles[i]] = await UploadImageAsync(image).ConfigureAwait(false);
            }

            // An optional mask is uploaded only when it is supplied with bytes; when the spec
            // already requires Mask, the loop above has handled it.
            if (spec.MaskOptional && !spec.Requires(ImageRole.Mask))
            {
                ImageInput mask = request.FindImage(ImageRole.Mask);
                if (mask != null && mask.Bytes != null && mask.Bytes.Length > 0)
                {
                    urls[ImageRole.Mask] = await UploadImageAsync(mask).ConfigureAwait(false);
                }
            }

            return urls;
        }

        /// <summary>
        /// Uses the image's local file when that path exists. Otherwise it writes the bytes to a
        /// new uniquely named file under the temp directory, with an extension detected from the
        /// bytes or a fixed fallback. That temporary file is deleted after the upload, whether the
        /// upload returns or throws.
        /// </summary>
        private async Task<string> UploadImageAsync(ImageInput image)
        {
            bool isTemp = false;
            string path = image.LocalPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                string dir = Path.Combine(Path.GetTempPath(), StringTable.bgg(-533182532), StringTable.bgg(-533174020));
                Directory.CreateDirectory(dir);
                path = Path.Combine(dir, StringTable.bgg(-533197300) + CanvasObject.NewGuidText() + (ImageFormatPolicy.ExtensionOf(image.Bytes) ?? StringTable.bgg(-533181684)));
                File.WriteAllBytes(path, image.Bytes);
                isTemp = true;
            }

            try
            {
                return await TempFileUploader.UploadAsync(path, _logCategory, ResolveClient(), _putter).ConfigureAwait(false);
            }
            finally
            {
                if (isTemp)
                {
                    // Delete errors are swallowed so cleanup never replaces the upload's result or
                    // exception.
                    try { File.Delete(path); } catch { }
                }
            }
        }

        /// <summary>
        /// Label for the missing-image message: one for Source, one for Mask, and a shared one for
        /// every other role.
        /// </summary>
        private static string RoleLabel(ImageRole role)
        {
            switch (role)
            {
                case ImageRole.Source: return StringTable.bgg(-533197102);
                case ImageRole.Mask: return StringTable.bgg(-533197089);
                default: return StringTable.bgg(-533197116);
            }
        }

        /// <summary>
        /// Sends the body with the string-table method, one header and the shared timeout. It
        /// returns the reply body only when the response exists, reports success, has a 2xx status
        /// and a non-blank body. Statuses 401 and 403 get their own message before the range check;
        /// a 404, for example, fails the 200 to 299 check and the message ends with 404.
        /// </summary>
        private async Task<string> SendAsync(string endpoint, string body)
        {
            IDrareriaHttpClient client = ResolveClient();
            if (client == null) throw new InvalidOperationException(StringTable.bgg(-533179012));
            HttpProxyResponse resp = await client.SendHttpRequestAsync(new HttpProxyRequest
            {
                Method = StringTable.bgg(-533177776),
                Url = endpoint,
                Body = body,
                TimeoutMilliseconds = TimeoutMs,
                Headers = new Dictionary<string, string>
                {
                    [StringTable.bgg(-533177797)] = StringTable.bgg(-533177816)
                }
            }, TimeoutMs).ConfigureAwait(false);

            if (resp == null) throw new InvalidOperationException(StringTable.bgg(-533197530));
            if (!resp.Success) throw new InvalidOperationException(resp.ErrorMessage ?? StringTable.bgg(-533197541));
            if (resp.StatusCode == 401 || resp.StatusCode == 403)
                throw new InvalidOperationException(StringTable.bgg(-533197558));
            if (resp.StatusCode < 200 || resp.StatusCode >= 300)
                throw new InvalidOperationException(StringTable.bgg(-533197329) + resp.StatusCode);
            if (string.IsNullOrWhiteSpace(resp.Body))
                throw new InvalidOperationException(StringTable.bgg(-533197346));
            return resp.Body;
        }

        /// <summary>
        /// Builds the poll body once and sends it up to 30 times. Succeeded returns the adapter's
        /// result, and a null result throws. Failed throws with the adapter's error or a fixed
        /// message, and any other status waits. The wait is skipped after attempt 30, so there are
        /// at most 29 waits of 1000 ms, about 29 seconds plus request time, before the final
        /// exception.
        /// </summary>
        private async Task<EditResult> PollUntilAsync(string taskId, OperationSpec spec, IJobSubmitAdapter adapter)
        {
            string body = adapter.BuildPollBodyJson(taskId);
            for (int i = 1; i <= 30; i++)
            {
                string status = await SendAsync(spec.StatusEndpoint, body).ConfigureAwait(false);
                EditResult result; string err;
                JobPollStatus parsed = adapter.ReadPollStatus(status, out result, out err);
                if (parsed == JobPollStatus.Succeeded)
                {
                    if (result == null) throw new InvalidOperationException(StringTable.bgg(-533197455));
                    return result;
                }
                if (parsed == JobPollStatus.Failed) throw new InvalidOperationException(err ?? StringTable.bgg(-533197484));
                if (i < 30) await _jobPollDelay(1000).ConfigureAwait(false);
            }
            throw new InvalidOperationException(StringTable.bgg(-533197493));
        }

        /// <summary>
        /// Does nothing when there is no request, no source image or an empty source. Otherwise it
        /// sets the source's mime type from its bytes, then converts only when the spec's source
        /// format needs it.
        /// </summary>
        private async Task PrepareConvertiblesAsync(EditRequest request, OperationSpec spec)
        {
            ImageInput source = request == null ? null : request.FindImage(ImageRole.Source);
            if (source == null || source.Bytes == null || source.Bytes.Length == 0) return;
            source.MimeType = ImageFormatPolicy.MimeOf(source.Bytes);
            if (!ImageFormatPolicy.NeedsConversion(spec.SourceFormat, source.Bytes)) return;
            if (_toPng == null) throw new InvalidOperationException(StringTable.bgg(-533197612) + request.OperationId + StringTable.bgg(-533197619));
            byte[] fallback = source.Bytes;
            // The converter runs on a thread-pool thread, and its output replaces the source bytes
            // together with a fixed string-table value.
            byte[] converted = await Task.Run(() => _toPng(fallback)).ConfigureAwait(false);
            source.ReplaceBytes(converted, StringTable.bgg(-533173772));
        }

        /// <summary>
        /// Returns the injected client when present; otherwise reads AttachBridge.Services on every
        /// call. If that access throws, it logs a warning and returns null, so SendAsync and
        /// FetchBytesAsync raise their own missing-client error.
        /// </summary>
        private IDrareriaHttpClient ResolveClient()
        {
            if (_client != null) return _client;
            try
            {
                IDrareriaToolboxServices services = AttachBridge.Services;
                return services == null ? null : services.Http;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(_logCategory, StringTable.bgg(-533197129) + ex.Message);
                return null;
            }
        }
    }
}
