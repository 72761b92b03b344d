/*
 * Runs the watermark-removal job against the image tools service. Submit posts the image URL,
 * checks for transport and business errors, and returns a task id plus any result URL already in
 * the reply. PollResult then re-posts the task id to the status endpoint until the state read by
 * ReadState shows success or failure. Both calls go through the shared bridge HTTP service with
 * 120-second timeouts. They raise exceptions carrying server or fallback messages instead of
 * returning error codes. The Build* helpers produce the JSON bodies and POST requests that these
 * two methods chain together.
 */
using LordaFen.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using SilverUtil.Logging;

namespace LordaFen.Services.ImageTools {
    /// <summary>去水印的业务契约：提交与轮询请求的构建、发送与解析。</summary>
    public static partial class WatermarkRemoveSubmit {
        public const string SubmitUrl = "/image_tools/pw/watermark_remove/submit";
        public const string StatusUrl = "/image_tools/pw/watermark_remove/status";

        /// <summary>
        /// Mode is always sent as 0, and the URL is serialized as given, so a null imageUrl becomes
        /// a JSON null.
        /// </summary>
        public static string BuildSubmitBody(string imageUrl) {
            return JsonConvert.SerializeObject(new Dictionary<string, object> {
                ["mode"] = 0,
                ["imageUrl"] = imageUrl
            });
        }

        public static string BuildPollBody(string taskId) {
            return JsonConvert.SerializeObject(new Dictionary<string, object> {
                ["taskId"] = taskId
            });
        }

        /// <summary>提交/轮询是 JSON body 的 POST。</summary>
        public static LordaFen.Bridge.HttpProxyRequest BuildSubmitRequest(string payloadJson) {
            return ImageToolSubmitProtocol.BuildJsonPost(SubmitUrl, payloadJson, 120000);
        }

        public static LordaFen.Bridge.HttpProxyRequest BuildPollRequest(string payloadJson) {
            return ImageToolSubmitProtocol.BuildJsonPost(StatusUrl, payloadJson, 120000);
        }

        /// <summary>code 不为 10000 且 success 不为 true 时，返回服务端 message，缺省时返回 fallback。</summary>
        public static string DescribeBusinessFailure(JObject response, string fallback) {
            // A response counts as successful if code is 10000 or success is true. A null response
            // fails both tests and yields fallback. Example: {"code":500,"message":"busy"} returns
            // "busy", while {"code":10000,"success":false} returns null.
            if (response?.Value<int?>("code") != 10000 && response?.Value<bool?>("success") != true)
                return response?.Value<string>("message") ?? fallback;
            return null;
        }

        public static int ReadState(JObject response) {
            // A nested results.state wins over a top-level state. A missing or non-integer token,
            // such as "1.5", reads as 0; IsSucceeded and IsFailed both reject 0, so polling
            // continues.
            var token = response?.SelectToken("results.state") ?? response?.SelectToken("state");
            if (token == null || !int.TryParse(token.ToString(), out var state)) return 0;
            return state;
        }

        /// <summary>1 = 成功；负数 = 服务端失败；其他值 = 继续轮询。</summary>
        public static bool IsSucceeded(int state) { return state == 1; }
        public static bool IsFailed(int state) { return state < 0; }

        public static string NormalizeResultUrl(string url) {
            // Null or whitespace input is returned unchanged; otherwise the value is trimmed
            // before the scheme text is replaced.
            if (string.IsNullOrWhiteSpace(url)) return url;
            return url.Trim().Replace(" https://", " http://");
        }

        public static string Submit(string imageUrl, out string directResultUrl) {
            // Cleared first so the out value is defined whichever path follows.
            directResultUrl = null;
            string url = WatermarkRemoveSubmit.BuildSubmitBody(imageUrl);
            LocalLogger.Write("去水印", "submit=" + DownloadHelper.Truncate(url, 1024), SilverUtil.Logging.LogLevel.Info);
            var resp = AttachBridge.Services.Http.SendHttpRequest(WatermarkRemoveSubmit.BuildSubmitRequest(url), 120000);
            LocalLogger.Write("去水印", string.Format("submit response success={0} statusCode={1} error={2} body={3}", resp?.Success, resp?.StatusCode, resp?.ErrorMessage ?? string.Empty, DownloadHelper.Truncate(resp?.Body, 1024)), SilverUtil.Logging.LogLevel.Debug);
            // The logging above tolerates a null response through null-conditional access, and the
            // null check comes only after it.
            if (resp == null) throw new Exception("去水印提交请求未执行。");
            // Transport and status failures are checked before the body, and business failure
            // before any id or URL is read, so callers never receive values taken from an error
            // response.
            string error = ImageToolSubmitProtocol.DescribeHttpFailure(
                resp.Success, resp.StatusCode, resp.ErrorMessage, "去水印提交请求失败。", ImageToolsAdaptive.Http500RetryText);
            if (error != null) throw new Exception(error);
            if (string.IsNullOrWhiteSpace(resp.Body)) throw new Exception("去水印提交返回为空。");

            var obj = JObject.Parse(resp.Body);
            string bizError = WatermarkRemoveSubmit.DescribeBusinessFailure(obj, "提交去水印失败。");
            if (bizError != null) throw new Exception(bizError);
            // A result URL already present in the submit reply is returned alongside the task id,
            // using the same reader PollResult uses on success.
            directResultUrl = ReadDirectImageUrl(obj);
            return ReadTaskId(obj);
        }

        public static string PollResult(string taskId) {
            // The poll body depends only on taskId, so it is built once and reused for every
            // attempt.
            string url = WatermarkRemoveSubmit.BuildPollBody(taskId);
            // There are at most 30 attempts, with a one-second pause after each pending state.
            // That gives about 30 seconds of waiting, plus up to 120 seconds per request, before
            // the timeout exception.
            for (int i = 1; i <= 30; i++) {
                var resp = AttachBridge.Services.Http.SendHttpRequest(WatermarkRemoveSubmit.BuildPollRequest(url), 120000);
                if (resp == null) throw new Exception("去水印轮询请求未执行。");
                string error = ImageToolSubmitProtocol.DescribeHttpFailure(
                    resp.Success, resp.StatusCode, resp.ErrorMessage, "去水印轮询失败。", ImageToolsAdaptive.Http500RetryText);
                if (error != null) throw new Exception(error);
                if (string.IsNullOrWhiteSpace(resp.Body)) throw new Exception("去水印轮询返回为空。");
                LocalLogger.Write("去水印", string.Format("poll {0}/{1} body={2}", i, 30, DownloadHelper.Truncate(resp.Body, 1024)), SilverUtil.Logging.LogLevel.Info);

                var obj = JObject.Parse(resp.Body);
                string bizError = WatermarkRemoveSubmit.DescribeBusinessFailure(obj, "去水印轮询失败。");
                if (bizError != null) throw new Exception(bizError);
                int state = ReadState(obj);
                if (WatermarkRemoveSubmit.IsSucceeded(state)) {
                    string resultUrl = ReadDirectImageUrl(obj);
                    // A success state with a blank URL yields null rather than an exception.
                    return string.IsNullOrWhiteSpace(resultUrl) ? null : resultUrl.Trim();
                }
                if (WatermarkRemoveSubmit.IsFailed(state))
                    throw new Exception(string.Format("去水印失败：state={0}，detail={1}", state, ReadStateDetail(obj) ?? "返回失败"));
                // Reached only for pending states. After the 30th pending state it sleeps once
                // more before the timeout is thrown.
                System.Threading.Thread.Sleep(1000);
            }
            throw new Exception("去水印结果查询超时。");
        }
    }
}
