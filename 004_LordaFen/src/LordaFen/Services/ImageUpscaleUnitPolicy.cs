/*
 * Holds the fixed rules for image upscaling: which mode and scale cost how many points, which
 * export edge cap applies, when a separate 2K export is used, and how the upscale and recovery
 * requests are shaped. Alongside these are small helpers that gate local modules by OS support,
 * build the related prompt texts, and convert PNG files to and from raw Bgra32 bytes. The file
 * also holds part of the prompt community client, whose calls all pass through SendJsonAsync to
 * reach the bridge HTTP service and unwrap the server's JSON envelope.
 */
using LordaFen.Bridge;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LordaFen.Services.CanvasBoard;
using SilverEnvUtil = SilverUtil.SilverEnvUtil;

namespace LordaFen.Services {
    /// <summary>放大功能的模式、倍率、点数与导出上限规则。</summary>
    public static class ImageUpscaleUnitPolicy {
        /// <summary>导出上限：普通模式最大 4096；Pro 模式 x4 最大 2048。</summary>
        public const int ExportMaxEdgePixels = 4096;
        /// <summary>
        /// Cap on the longest exported edge when a recovery mode runs at scale 4 or more;
        /// ExportMaxEdgePixelsFor chooses between this cap and 4096.
        /// </summary>
        public const int ProX4ExportMaxEdgePixels = 2048;
        /// <summary>源图下限：任何一边小于 10px 即视为过小。</summary>
        public const int MinSourceEdgePixels = 10;
        /// <summary>
        /// Point costs: mode 0 costs 8 at scale 2 and 12 at scale 4, while both recovery modes cost
        /// a flat 15.
        /// </summary>
        public const int PointsX2 = 8;
        public const int PointsX4 = 12;
        public const int ProModePoints = 15;
        public const int ScaleX2 = 2;
        public const int ScaleX4 = 4;
        public const int PreviewDecodeEdgePixels = 320;
        /// <summary>
        /// Modes 1 and 2 are the recovery modes tested by IsRecoveryImageMode; the defaults are
        /// mode 2 at scale 4.
        /// </summary>
        public const int ModeText = 0;
        public const int ModeDetail = 1;
        public const int ModeFast = 2;
        public const int DefaultMode = ModeFast;
        public const int DefaultScale = 4;
        public const string RecoveryImageFunctionName = "RecoveryImage";

        public static bool IsRecoveryImageMode(int mode) {
            return mode == ModeDetail || mode == ModeFast;
        }

        /// <summary>
        /// Any scale below 4 is charged as x2. Example: mode 0 at scale 3 costs 8, mode 0 at scale
        /// 4 costs 12, and mode 2 at scale 2 costs 15.
        /// </summary>
        public static int PointsForModeAndScale(int mode, int scale) {
            if (IsRecoveryImageMode(mode)) return ProModePoints;
            return scale >= ScaleX4 ? PointsX4 : PointsX2;
        }

        public static int ExportMaxEdgePixelsFor(int mode, int scale) {
            // Example: mode 1 at scale 4 gives 2048, while mode 1 at scale 2 or mode 0 at scale 4
            // gives 4096.
            return IsRecoveryImageMode(mode) && scale >= ScaleX4 ? ProX4ExportMaxEdgePixels : ExportMaxEdgePixels;
        }

        public static bool NeedsSeparate2KExport(int pixelWidth, int pixelHeight) {
            // Compares the longer side with 2048, so 3000×1000 needs it and 2048×2048 does not.
            return Math.Max(pixelWidth, pixelHeight) > ProX4ExportMaxEdgePixels;
        }

        public static bool Use2KExport(int mode, int scale, bool has2KFile) {
            // True only when a 2K file exists and the mode/scale pair resolves to the 2048 cap, so
            // a 2K file is ignored under the 4096 cap.
            return has2KFile && ExportMaxEdgePixelsFor(mode, scale) == ProX4ExportMaxEdgePixels;
        }

        /// <summary>
        /// Only mode 2 passes through unchanged; every other value, including mode 0, is sent as
        /// mode 1.
        /// </summary>
        public static int RecoveryImageMode(int mode) { return mode == ModeFast ? ModeFast : ModeDetail; }

        public static JObject BuildRecoveryImageParams(string imageUrl, int scale, int mode) {
            // The URL is wrapped in a one-element array. Example: ("u", 4, 0) gives
            // {"imageUrl":["u"],"scale":4,"mode":1}.
            return new JObject {
                ["imageUrl"] = new JArray(imageUrl),
                ["scale"] = scale,
                ["mode"] = RecoveryImageMode(mode)
            };
        }

        /// <summary>
        /// Uses the multiplication sign, giving text such as 1920×1080.
        /// </summary>
        public static string FormatPixelSize(int width, int height) { return width + "×" + height; }

        public static bool IsSourceTooSmall(int width, int height) {
            // Either side alone decides: 9×500 is too small, while 10×10 is not.
            return width < MinSourceEdgePixels || height < MinSourceEdgePixels;
        }

        public static bool DocumentsDiffer(string loadedName, string currentName) {
            // Returns false when either name is blank, so an unknown name never counts as a
            // different document. The comparison ignores case, so "A.png" and "a.PNG" match.
            return !string.IsNullOrWhiteSpace(loadedName) && !string.IsNullOrWhiteSpace(currentName)
                && !string.Equals(loadedName, currentName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>源图长边超过 cap 时按 cap 解码预览；否则沿用原图。</summary>
        public static bool TryGetPreviewDecodeSize(int pixelWidth, int pixelHeight, int cap,
                                                       out bool byWidth, out int edge) {
            // A square image counts as width-bound. The out values are filled even when the method
            // returns false, so callers must check the return value. Example: 4000×3000 with cap
            // 320 returns true, byWidth true and edge 320, while 300×200 returns false.
            byWidth = pixelWidth >= pixelHeight;
            edge = cap;
            return Math.Max(pixelWidth, pixelHeight) > cap;
        }

        public static EditRequest BuildSubmitRequest(byte[] sourceBytes, string localPath,
                                                     int pixelWidth, int pixelHeight, int scale) {
            var request = new EditRequest { OperationId = "upscale" };
            // Scale is written with the invariant culture, so the parameter text does not change
            // with locale.
            ParamAccessor.SetString(request, "scale", scale.ToString(CultureInfo.InvariantCulture));
            // Exactly one source image is attached, and its MIME type is derived from the bytes
            // themselves.
            request.AddImage(new ImageInput(
                ImageRole.Source, sourceBytes, ImageFormatPolicy.MimeOf(sourceBytes)) {
                LocalPath = localPath, PixelWidth = pixelWidth, PixelHeight = pixelHeight
            });
            return request;
        }
    }

    /// <summary>本地模块门控：先判定系统支持，再判定模块可用性。</summary>
    public static class LocalModuleGatePolicy {
        public static LocalModuleGate Decide(Func<bool> osSupported, Func<bool> moduleAvailable) {
            // Checks run in this order, so moduleAvailable is not invoked when the OS check fails.
            if (!osSupported()) return LocalModuleGate.OsUnsupported;
            if (!moduleAvailable()) return LocalModuleGate.ModuleMissing;
            return LocalModuleGate.Proceed;
        }
    }

    /// <summary>本地模块在当前系统不受支持时的提示文案。</summary>
    public static class LocalModuleText {
        public static string UnsupportedReason(SilverEnvUtil.LocalInferenceSupport support) {
            switch (support) {
                case SilverEnvUtil.LocalInferenceSupport.OsTooOld:
                    return "当前系统（Windows 10 学习版等）不支持该本地拓展模块的运行环境（需 Windows 10 21H2 / 22621 或 Windows 11 及以上）。";
                case SilverEnvUtil.LocalInferenceSupport.Not64BitOs:
                    return "该本地拓展模块需要 64 位 Windows 11。";
                // Any other support value yields an empty reason.
                default:
                    return string.Empty;
            }
        }

        public static string UnsupportedToast(SilverEnvUtil.LocalInferenceSupport support, string featureName, string alternatives) {
            // The parts are joined without separators. When the support value is not listed, the
            // reason part is empty.
            return featureName + UnsupportedReason(support) + "此功能暂不可用，请考虑使用" + alternatives + "。";
        }
    }

    public static class ModulePromptText {
        public const string Title = "需要安装拓展模块";

        public static string BuildBody(string featureName) {
            // A blank name falls back to a generic phrase; otherwise the trimmed name is wrapped
            // in corner brackets.
            string prefix = string.IsNullOrWhiteSpace(featureName) ? "该功能" : "「" + featureName.Trim() + "」";
            return prefix + "需要额外的拓展模块才能使用——下载并安装拓展模块吗？";
        }
    }

    /// <summary>
    /// Paging container that GetTemplatesAsync deserializes from the reply data; Items holds the
    /// current page.
    /// </summary>
    public sealed class PagedResultDto<T> {
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
        public int TotalCount { get; set; }
        public System.Collections.Generic.List<T> Items { get; set; }
    }

    /// <summary>PNG 与 Bgra32 像素字节互转。Save 先 Freeze 再编码。</summary>
    public static class PngBgra {
        public static byte[] Load(string path, out int width, out int height,
                                   out double dpiX, out double dpiY) {
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // OnLoad decodes fully before the stream is disposed, and only the first frame is
                // read.
                BitmapSource frame = BitmapDecoder.Create(fileStream, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad).Frames[0];
                // Any other pixel format is converted, so the buffer always holds four bytes per
                // pixel in B, G, R, A order.
                if (frame.Format != PixelFormats.Bgra32) frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                width = frame.PixelWidth; height = frame.PixelHeight;
                dpiX = frame.DpiX; dpiY = frame.DpiY;
                // Rows are tightly packed. Example: a 100×50 image gives a stride of 400 and a
                // 20,000-byte buffer.
                int stride = width * 4; var buffer = new byte[stride * height];
                frame.CopyPixels(buffer, stride, 0);
                return buffer;
            }
        }
        public static void Save(byte[] bgra, int width, int height, double dpiX, double dpiY, string path) {
            // A non-positive DPI falls back to 96. bgra must hold at least width×4×height bytes,
            // in the layout Load produces.
            var source = BitmapSource.Create(width, height, dpiX > 0 ? dpiX : 96,
                dpiY > 0 ? dpiY : 96, PixelFormats.Bgra32, null, bgra, width * 4);
            // Freezing makes the bitmap immutable before it is wrapped in a frame and encoded.
            source.Freeze();
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(source));
            // FileMode.Create overwrites any existing file at path.
            using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                encoder.Save(fileStream);
        }
    }

    public sealed partial class PromptCommunityApiService : IPromptCommunityService {
        public PromptCommunityApiService() {
        }

        public async Task<PagedResultDto<PromptTemplateSummaryDto>> GetTemplatesAsync(int pageIndex, int pageSize, bool onlyFavorites, string providerKey, string q) {
            string url = GetQueryString(ApiStringConfig.PROMPT_COMMUNITY_LIST, pageIndex, pageSize, onlyFavorites, providerKey, q);
            // requireNonNull is true here, so an empty body or null data raises an exception
            // instead of returning null.
            return await SendJsonAsync<PagedResultDto<PromptTemplateSummaryDto>>("GET", url, null, null, true).ConfigureAwait(false);
        }

        public async Task<bool> SetCommunityFavoriteAsync(string templateId, bool isFavorited) {
            var json = "{\"isFavorited\":" + Json(isFavorited) + "}";
            var result = await SendJsonAsync<JToken>("PUT", $"{ApiStringConfig.PROMPT_COMMUNITY}{Uri.EscapeDataString(templateId)}{ApiStringConfig.PROMPT_FAVORITE}", json, null, false).ConfigureAwait(false);
            // A token that IsSuccessToken accepts counts as done, as do an empty body and null
            // data. An error envelope has already thrown inside SendJsonAsync.
            bool done = IsSuccessToken(result) || result == null || result.Type == JTokenType.Null;
            // The caller keeps what this returns as the template's favourite state.
            return done ? isFavorited : !isFavorited;
        }

        public async Task<bool> ImportToPromptFavoritesAsync(string templateId) {
            // The template detail is fetched first because the batch item carries the prompt text
            // as well as the id.
            var detail = await GetTemplateDetailAsync(templateId).ConfigureAwait(false);
            // The batch holds a single item, marked as not removed.
            var json = "{\"items\":[{\"templateId\":" + Json(templateId) + ",\"promptTemplate\":" + Json(detail.PromptText) + ",\"removed\":false}]}";
            var result = await SendJsonAsync<JToken>("POST", ApiStringConfig.PROMPT_FAVORITES + "/client-batch", json, null, false).ConfigureAwait(false);
            return IsSuccessToken(result) || result == null || result.Type == JTokenType.Null;
        }

        private async Task<T> SendJsonAsync<T>(string method, string url, string body, System.Collections.Generic.Dictionary<string, string> headers, bool requireNonNull) {
            var request = new HttpProxyRequest {
                Method = method, Url = url, Body = body, TimeoutMilliseconds = 30000
            };
            if (headers != null) {
                foreach (var pair in headers) {
                    // Headers with blank names are skipped, and null values are sent as empty
                    // strings.
                    if (!string.IsNullOrWhiteSpace(pair.Key)) request.Headers[pair.Key] = pair.Value ?? string.Empty;
                }
            }
            // This default header is added only when the caller has not supplied one with that
            // name.
            if (!request.Headers.ContainsKey("HEADER_NAME")) request.Headers["HEADER_NAME"] = "HEADER_VALUE";
            // The same 30-second limit is set on the request and also passed to the bridge call.
            HttpProxyResponse resp = await AttachBridge.Services.Http.SendHttpRequestAsync(request, 30000).ConfigureAwait(false);
            // Checks run in a fixed order: missing response, transport failure, 401 or 403 as an
            // expired login, any other non-2xx status, and then the body.
            if (resp == null) throw new InvalidOperationException("创意模板请求失败。");
            if (!resp.Success) throw new InvalidOperationException(resp.ErrorMessage ?? "创意模板请求失败。");
            if (resp.StatusCode == 401 || resp.StatusCode == 403) throw new LoginRequiredException("登录已失效，请重新登录。");
            if (resp.StatusCode < 200 || resp.StatusCode >= 300) throw new InvalidOperationException("创意模板服务器错误: " + resp.StatusCode);
            if (string.IsNullOrWhiteSpace(resp.Body)) {
                if (requireNonNull) throw new InvalidOperationException("创意模板返回为空。");
                return default(T);
            }
            // A body that starts with < is treated as a page, not an API reply. It is reported
            // with the URL and a shortened copy of the body.
            if (resp.Body.TrimStart().StartsWith("<", StringComparison.Ordinal)) {
                throw new InvalidOperationException("创意模板接口未返回 API 响应，请求URL: " + url + "，返回内容: " + ShortText(resp.Body));
            }
            JToken root;
            try { root = JToken.Parse(resp.Body); }
            catch (JsonException ex) {
                throw new InvalidOperationException("创意模板返回不是有效 JSON，请求URL: " + url + "，错误: " + ex.Message + "，返回内容: " + ShortText(resp.Body));
            }
            var envelope = root as JObject;
            // A root that is not an object, such as a bare array, is deserialized directly with no
            // envelope handling.
            if (envelope == null) return root.ToObject<T>();
            // When ReadResponseEnvelope does not recognise the object as an envelope, the whole
            // object is deserialized as T.
            if (!ReadResponseEnvelope(envelope, out var success, out var message, out var data)) return envelope.ToObject<T>();
            if (!success) {
                int businessCode;
                // Business code 20001 is handled like HTTP 401 or 403 and raises
                // LoginRequiredException.
                if (TryReadCode(envelope["code"], out businessCode) && businessCode == 20001) {
                    throw new LoginRequiredException(message ?? "登录已失效，请重新登录。");
                }
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "服务器错误。" : message);
            }
            // Only the data part of a successful envelope is returned. Null data follows the same
            // requireNonNull rule as an empty body.
            if (data == null || data.Type == JTokenType.Null) {
                if (requireNonNull) throw new InvalidOperationException("创意模板数据为空。");
                return default(T);
            }
            return data.ToObject<T>();
        }

        private static string ShortText(string value) {
            if (string.IsNullOrWhiteSpace(value)) return "空返回";
            string s = value.Trim();
            // Example: a 300-character body becomes its first 260 characters plus "...", 263
            // characters in all. Line breaks then become spaces so the text stays on one line.
            if (s.Length > 260) s = s.Substring(0, 260) + "...";
            return s.Replace('\r', ' ').Replace('\n', ' ');
        }

        private static string WithExtraQuery(string url, System.Collections.Generic.Dictionary<string, string> query) {
            // Pairs with a blank key or value are skipped. The first added pair starts with ?
            // unless url already contains one, and later pairs start with &. Example: "/list" with
            // {a:1, b:2} gives "/list?a=1&b=2".
            if (string.IsNullOrWhiteSpace(url) || query == null || query.Count == 0) return url;
            bool hasQuery = url.Contains("?");
            string result = url;
            foreach (var pair in query) {
                if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)) continue;
                result += hasQuery ? "&" : "?";
                hasQuery = true;
                result += Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value);
            }
            return result;
        }
    }
}
