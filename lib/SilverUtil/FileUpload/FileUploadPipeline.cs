using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SilverUtil.FileUpload
{
    /// <summary>
    /// Uploads one file in three steps: the file-record API creates a record and hands out a
    /// storage credential, the putter puts the file into storage, and the API completes the
    /// record, answering with the file's URL. Any refusal of the API is a FileRecordException.
    /// </summary>
    public sealed class FileUploadPipeline
    {
        private readonly IFileRecordTransport transport;
        private readonly IOssObjectPutter putter;
        private readonly int timeoutMs;

        /// <summary>
        /// timeoutMs bounds each API post and, separately, the wait for the storage put.
        /// </summary>
        public FileUploadPipeline(IFileRecordTransport transport, IOssObjectPutter putter, int timeoutMs)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            if (putter == null) throw new ArgumentNullException("putter");
            this.transport = transport;
            this.putter = putter;
            this.timeoutMs = timeoutMs;
        }

        /// <param name="localPath">The file to upload; it must exist.</param>
        /// <param name="storagePrefix">Folder of the object in storage.</param>
        /// <param name="validate">Returns the exception to throw for a file that may not go up, or null.</param>
        /// <param name="bytesProgress">Bytes sent so far.</param>
        public async Task<FileRecordUploadResult> UploadAsync(string localPath, string storagePrefix,
            Func<FileInfo, Exception> validate = null, IProgress<long> bytesProgress = null)
        {
            FileInfo file = new FileInfo(localPath);
            if (!file.Exists)
            {
                throw new FileNotFoundException("file to upload not found", localPath);
            }
            // Runs before any network call, so a refused file never gets a record.
            Exception refusal = validate == null ? null : validate(file);
            if (refusal != null)
            {
                throw refusal;
            }
            string mimeType = FileRecordApi.GuessMimeType(file.Extension);

            JObject create = new JObject
            {
                ["fileName"] = file.Name,
                ["fileSize"] = file.Length,
                ["mimeType"] = mimeType,
                ["prefix"] = storagePrefix ?? string.Empty
            };
            JToken data = await PostAsync(FileRecordApi.CreateUrl, create).ConfigureAwait(false);
            string fileKey = (string)data["fileKey"];
            OssCredential credential = data["credential"] == null ? null : data["credential"].ToObject<OssCredential>();
            // Status 200 because the call itself went through; code 0 because the envelope
            // reported success.
            if (string.IsNullOrEmpty(fileKey) || credential == null)
            {
                throw new FileRecordException(200, 0, "file record answer lacks fileKey or credential");
            }

            Task put = putter.PutAsync(credential, file.FullName, mimeType, bytesProgress);
            // WhenAny only stops the wait; the put is not cancelled and keeps running after the
            // TimeoutException.
            if (await Task.WhenAny(put, Task.Delay(timeoutMs)).ConfigureAwait(false) != put)
            {
                throw new TimeoutException("upload to storage timed out after " + timeoutMs + " ms");
            }
            // Awaiting the finished task again rethrows the put's own exception, which WhenAny
            // does not surface.
            await put.ConfigureAwait(false);

            // Complete is sent only after the put has finished without an exception.
            JToken done = await PostAsync(FileRecordApi.CompleteUrl, new JObject { ["fileKey"] = fileKey }).ConfigureAwait(false);
            return new FileRecordUploadResult
            {
                FileKey = (string)done["fileKey"] ?? fileKey,
                Url = (string)done["url"]
            };
        }

        /// <summary>Posts and unwraps the {code, msg, data} envelope; data is never null on return.</summary>
        private async Task<JToken> PostAsync(string url, JObject body)
        {
            // The same timeoutMs is passed on to the transport for every post.
            FileRecordHttpResult result = await transport.PostJsonAsync(url, body.ToString(Formatting.None), timeoutMs).ConfigureAwait(false);
            if (result == null)
            {
                // A null result counts as no response at all: status 0, code 0, message null.
                throw new FileRecordException(0, 0, null);
            }
            if (!result.Success)
            {
                // The code and msg from a JSON error body take precedence; otherwise the raw error
                // text becomes the message.
                JObject refusal = TryParse(result.ErrorMessage);
                throw new FileRecordException(result.StatusCode, ReadCode(refusal), ReadMessage(refusal) ?? result.ErrorMessage);
            }
            JObject envelope;
            try
            {
                // A null body is parsed as an empty string, which fails here and is reported as
                // "not JSON".
                envelope = JObject.Parse(result.Body ?? string.Empty);
            }
            catch (JsonException)
            {
                throw new FileRecordException(result.StatusCode, 0, "file record answer is not JSON");
            }
            int code = ReadCode(envelope);
            // Any code other than SuccessCode is a refusal, even with an HTTP success. A missing
            // code reads as 0.
            if (code != FileRecordApi.SuccessCode)
            {
                throw new FileRecordException(result.StatusCode, code, ReadMessage(envelope));
            }
            JToken data = envelope["data"];
            // The data must be an object, because callers index it by name.
            if (data == null || data.Type != JTokenType.Object)
            {
                throw new FileRecordException(result.StatusCode, code, "file record answer has no data");
            }
            return data;
        }

        private static int ReadCode(JObject envelope)
        {
            return envelope == null ? 0 : envelope.Value<int?>("code") ?? 0;
        }

        private static string ReadMessage(JObject envelope)
        {
            // "msg" is read first, then "message".
            return envelope == null ? null : envelope.Value<string>("msg") ?? envelope.Value<string>("message");
        }

        private static JObject TryParse(string body)
        {
            // A body that does not start with '{' is skipped without an exception. TrimStart
            // cannot leave it empty here, because blank bodies returned above.
            if (string.IsNullOrWhiteSpace(body) || body.TrimStart()[0] != '{')
            {
                return null;
            }
            try
            {
                return JObject.Parse(body);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
