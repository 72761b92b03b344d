/*
 * Wraps one community template summary for display in a list: its fields are copied once from the
 * DTO, and only the favourite flag and the cover image can change afterwards. The cover source
 * string picks one of several paths. Inline data URIs and long Base64 text are decoded on the
 * spot, https addresses load straight into a BitmapImage, and anything else is resolved to a URL
 * and fetched in the background through ThumbnailCache. Every failure path ends on the packaged
 * default cover. The static helpers for decoding, freezing, downloading, Base64 checks and log
 * truncation are internal, so other code can share them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LordaFen.Common;
using LordaFen.Services;
using GalaSoft.MvvmLight;
using SilverUtil.Logging;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// 社区模板列表项：展示、收藏状态、预览缓存对象。
    /// </summary>
    public sealed class PromptCommunityTemplateSummaryVm : ViewModelBase
    {
        /// <summary>
        /// Pack URI of the packaged fallback cover, used whenever a cover is blank, undecodable or
        /// fails to load.
        /// </summary>
        private const string DefaultCoverUri = "pack://application:,,,/icon/default_cover.png";

        /// <summary>
        /// Captures the dispatcher of the constructing thread, so background cover results are
        /// marshalled back to that thread; construct instances on the UI thread.
        /// </summary>
        private readonly Dispatcher _uiDispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// The only state besides the cover that changes after construction; it starts from the
        /// DTO's community favourite flag.
        /// </summary>
        private bool _isFavorited;
        /// <summary>
        /// Stays null while a remote cover is still being fetched, since the constructor clears it
        /// for non-blank sources.
        /// </summary>
        private ImageSource _coverImage;
        private readonly string _templateId;
        private readonly string _title;
        private readonly string _coverUrl;
        private readonly string _shortDescription;
        private readonly string _providerKey;
        private readonly PromptTemplateStatus _status;
        private readonly bool _canImport;
        private readonly string _cannotImportReason;
        private readonly string _uploaderDisplayName;
        private readonly string _uploaderAvatarUrl;
        private readonly int? _requiredReferenceImageCount;

        public PromptCommunityTemplateSummaryVm(PromptTemplateSummaryDto dto)
        {
            // A null DTO becomes an empty one, so every field falls back to its empty or default
            // value instead of throwing.
            dto = dto ?? new PromptTemplateSummaryDto();
            var coverUrl = dto.CoverUrl;
            // CoverDownloadUrl is used only when CoverUrl is blank or whitespace, and that
            // substitution is logged as a warning.
            if (string.IsNullOrWhiteSpace(coverUrl) && !string.IsNullOrWhiteSpace(dto.CoverDownloadUrl))
            {
                coverUrl = dto.CoverDownloadUrl;
                LocalLogger.Warn("PromptCommunity", "使用Web兼容 coverDownloadUrl -> " + dto.TemplateId);
            }
            // TemplateId must be assigned before the cover steps below, because they pass it into
            // logging and the thumbnail cache.
            _templateId = dto.TemplateId ?? string.Empty;
            _title = dto.Title ?? string.Empty;
            // The public CoverUrl is blank for inline data or Base64 covers, so HasCoverUrl is
            // false for them even though an image is shown.
            _coverUrl = ResolvePublicCoverUrlForUi(coverUrl);
            // Shows the default cover right away for a blank source; otherwise it clears the image
            // so the loaders below decide what appears.
            CoverImage = string.IsNullOrWhiteSpace(coverUrl) ? LoadCoverFromUri(DefaultCoverUri, TemplateId) : null;
            // This may start a background fetch, so CoverImage can change after the constructor
            // returns, while the remaining fields are still being assigned.
            TryApplyCoverImage(coverUrl, TemplateId);
            _shortDescription = dto.ShortDescription ?? string.Empty;
            _providerKey = dto.ProviderKey ?? string.Empty;
            _status = dto.Status;
            _canImport = dto.CanImport;
            _cannotImportReason = dto.CannotImportReason;
            _uploaderDisplayName = dto.UploaderDisplayName;
            _uploaderAvatarUrl = dto.UploaderAvatarUrl;
            _isFavorited = dto.IsCommunityFavorited;
            _requiredReferenceImageCount = dto.RequiredReferenceImageCount;
        }

        public string TemplateId => _templateId;
        public string Title => _title;
        public string CoverUrl => _coverUrl;
        public ImageSource CoverImage
        {
            get => _coverImage;
            private set
            {
                // Compares by reference, so assigning a different but identical-looking bitmap
                // still raises PropertyChanged.
                if (!ReferenceEquals(_coverImage, value))
                {
                    _coverImage = value;
                    RaisePropertyChanged();
                }
            }
        }
        public string ProviderKey => _providerKey;
        public string ShortDescription => _shortDescription;
        public PromptTemplateStatus Status => _status;
        /// <summary>
        /// Every status other than Published counts as unavailable.
        /// </summary>
        public bool IsUnavailable => Status != PromptTemplateStatus.Published;
        public bool CanImport => _canImport;
        public string CannotImportReason => _cannotImportReason;
        public string UploaderDisplayName => _uploaderDisplayName;
        public string UploaderAvatarUrl => _uploaderAvatarUrl;
        public int? RequiredReferenceImageCount => _requiredReferenceImageCount;
        /// <summary>
        /// A null, zero or negative count means no reference image, so the template counts as
        /// text-to-image; a count of 2 makes it image-to-image.
        /// </summary>
        public bool HasReferenceImageCount => RequiredReferenceImageCount.HasValue && RequiredReferenceImageCount.Value > 0;
        public bool IsImageToImage => HasReferenceImageCount;
        public bool IsTextToImage => !HasReferenceImageCount;

        public bool IsFavorited
        {
            get => _isFavorited;
            set
            {
                if (_isFavorited != value)
                {
                    _isFavorited = value;
                    RaisePropertyChanged();
                }
            }
        }

        public bool HasCoverUrl => !string.IsNullOrWhiteSpace(CoverUrl);
        public bool HasProviderKey => !string.IsNullOrWhiteSpace(ProviderKey);
        public bool HasUploaderDisplayName => !string.IsNullOrWhiteSpace(UploaderDisplayName);

        /// <summary>
        /// 加载并解码封面。
        /// </summary>
        private void TryApplyCoverImage(string coverUrl, string templateId)
        {
            // Blank sources go straight to the default cover, and no remote fetch is started.
            if (string.IsNullOrWhiteSpace(coverUrl))
            {
                CoverImage = LoadCoverFromUri(DefaultCoverUri, templateId);
                return;
            }

            // Returns an image for inline, https or default covers; for other sources it returns
            // null and sets remoteCoverUrl.
            var img = LoadCoverImageFromUrl(coverUrl, templateId, out var remoteCoverUrl);
            // A null result leaves the current image in place, so a pending remote cover keeps the
            // null set by the constructor.
            if (img != null)
            {
                CoverImage = img;
            }

            if (!string.IsNullOrWhiteSpace(remoteCoverUrl))
            {
                // Fire-and-forget: nothing waits for this call, and its result lands later on the
                // UI thread.
                LoadRemoteCoverImageAsync(remoteCoverUrl, templateId);
            }
        }

        /// <summary>
        /// This is async void, so every exception must be caught here; an escaped one would reach
        /// the dispatcher or thread pool unhandled.
        /// </summary>
        private async void LoadRemoteCoverImageAsync(string url, string templateId)
        {
            try
            {
                // ConfigureAwait(false) resumes on a pool thread, which is why each CoverImage
                // assignment below goes through InvokeOnUiThread.
                var remoteImage = await ThumbnailCache.GetThumbnailAsync(url, templateId).ConfigureAwait(false);
                InvokeOnUiThread(() =>
                {
                    if (remoteImage != null)
                    {
                        CoverImage = remoteImage;
                        LocalLogger.Info("PromptCommunity", "远程封面已应用 -> " + templateId + " -> " + TruncateForLog(url, 64));
                    }
                    else
                    {
                        // A null thumbnail from the cache is treated like a failure and shows the
                        // default cover.
                        CoverImage = LoadCoverFromUri(DefaultCoverUri, templateId);
                    }
                });
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("PromptCommunity", "远程封面应用异常 -> " + templateId + " -> " + ex.Message + " -> " + TruncateForLog(url, 64));
                // The fallback cover is also marshalled, because this catch block can run on a
                // pool thread.
                InvokeOnUiThread(() => CoverImage = LoadCoverFromUri(DefaultCoverUri, templateId));
            }
        }

        private void InvokeOnUiThread(Action work)
        {
            if (work == null) return;
            try
            {
                var dispatcher = _uiDispatcher;
                // Queues work only when the caller is off the dispatcher thread; on that thread,
                // or with no dispatcher, the work runs inline at once.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    // Background priority runs the update after pending input and rendering work;
                    // the method returns without waiting.
                    dispatcher.BeginInvoke(work, DispatcherPriority.Background);
                    return;
                }
            }
            catch
            {
            }
            // If CheckAccess or BeginInvoke throws, the empty catch falls through and the work
            // runs inline on the current thread.
            work();
        }

        private static ImageSource LoadCoverImageFromUrl(string coverUrl, string templateId, out string remoteCoverUrl)
        {
            remoteCoverUrl = null;
            // The caller has already rejected blank input, so Trim never sees null here.
            coverUrl = coverUrl.Trim();

            // The decoded payload is everything after the first comma; for example,
            // "data:image/png;base64,iVBOR..." decodes "iVBOR...". The media type is not checked.
            if (coverUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                int commaIndex = coverUrl.IndexOf(',');
                // A missing comma, or a comma as the last character, leaves no payload, so the
                // default cover is used.
                if (commaIndex >= 0 && commaIndex + 1 < coverUrl.Length)
                {
                    string payload = coverUrl.Substring(commaIndex + 1);
                    LocalLogger.Info("PromptCommunity", string.Format(StringTable.bgg(-533133937), templateId, coverUrl.Length, payload.Length));
                    return DecodeBase64Cover(payload, templateId) ?? LoadCoverFromUri(DefaultCoverUri, templateId);
                }

                LocalLogger.Warn("PromptCommunity", string.Format(StringTable.bgg(-533133790), templateId, coverUrl.Length, TruncateForLog(coverUrl, 64)));
                return LoadCoverFromUri(DefaultCoverUri, templateId);
            }

            // Only https is loaded directly; plain http falls through to the remote resolution
            // path, because LoadCoverFromUri refuses http.
            if (coverUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return LoadCoverFromUri(coverUrl, templateId) ?? LoadCoverFromUri(DefaultCoverUri, templateId);
            }

            // Bare Base64 must be at least 64 characters, so short keys or relative paths built
            // only from Base64 characters are still treated as addresses.
            if (coverUrl.Length >= 64 && IsBase64String(coverUrl))
            {
                LocalLogger.Info("PromptCommunity", string.Format(StringTable.bgg(-533133604), templateId, coverUrl.Length, TruncateForLog(coverUrl, 64)));
                var decoded = DecodeBase64Cover(coverUrl, templateId);
                // A failed decode is not final: the text falls through and is treated as a remote
                // key.
                if (decoded != null)
                {
                    return decoded;
                }
            }

            // The resolved address goes back through the out parameter, and the null return tells
            // TryApplyCoverImage to fetch it in the background.
            remoteCoverUrl = ResolveCoverUrlForUi(coverUrl);
            LocalLogger.Info("PromptCommunity", StringTable.bgg(-533133452) + templateId + " -> " + TruncateForLog(remoteCoverUrl, 64));
            return null;
        }

        private static ImageSource DecodeBase64Cover(string payload, string templateId)
        {
            if (string.IsNullOrWhiteSpace(payload)) return null;

            try
            {
                int originalLength = payload.Length;
                string normalizeInfo;
                // Normalization strips whitespace, maps URL-safe characters and pads; a length
                // that leaves remainder 1 is not padded, so FromBase64String throws and the catch
                // returns null.
                string base64 = NormalizeBase64(payload, out normalizeInfo);
                if (string.IsNullOrWhiteSpace(base64))
                {
                    LocalLogger.Warn("PromptCommunity", string.Format(StringTable.bgg(-533134689), templateId, originalLength, TruncateForLog(payload, 64)));
                    return null;
                }

                byte[] data = Convert.FromBase64String(base64);
                LocalLogger.Info("PromptCommunity", string.Format(StringTable.bgg(-533134542), templateId, originalLength, base64.Length, data.Length, normalizeInfo));
                using (var stream = new MemoryStream(data))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole image during EndInit, which lets the MemoryStream
                    // be disposed as soon as the using block ends.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    // Freezing makes the bitmap read-only and usable across threads.
                    FreezeSafely(bitmap);
                    return bitmap;
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("PromptCommunity", StringTable.bgg(-533134369) + templateId + StringTable.bgg(-533134423) + TruncateForLog(payload, 64) + " -> " + ex.Message);
                return null;
            }
        }

        private static ImageSource LoadCoverFromUri(string uri, string templateId)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(uri) && uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    LocalLogger.Info("PromptCommunity", StringTable.bgg(-533133519) + templateId + StringTable.bgg(-533134945) + TruncateForLog(uri, 64));
                    return null;
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // IgnoreImageCache makes WPF read the URI again instead of reusing an image it
                // cached earlier for the same URI.
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // A relative or malformed string throws UriFormatException here, which the catch
                // turns into null.
                bitmap.UriSource = new Uri(uri, UriKind.Absolute);
                bitmap.EndInit();
                LocalLogger.Info("PromptCommunity", "使用内置默认封面 -> " + templateId + StringTable.bgg(-533134945) + TruncateForLog(uri, 64));
                FreezeSafely(bitmap);
                return bitmap;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("PromptCommunity", "内置默认封面加载失败 -> " + uri + " -> " + ex.Message);
                return null;
            }
        }

        // 解码图片
        internal static ImageSource DecodeImageBytes(byte[] data, string templateId)
        {
            // Null or empty input is logged and returns null without trying to decode.
            if (data == null || data.Length == 0)
            {
                LocalLogger.Warn("PromptCommunity", "封面数据为空：" + templateId);
                return null;
            }

            try
            {
                using (var stream = new MemoryStream(data))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    FreezeSafely(bitmap);
                    return bitmap;
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("PromptCommunity", "封面图片解码失败 -> " + templateId + " -> " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Skips objects that cannot be frozen, and swallows any exception from Freeze, so callers
        /// always get the unfrozen object back instead of an error.
        /// </summary>
        internal static void FreezeSafely(Freezable o)
        {
            if (o == null) return;
            try
            {
                if (o.CanFreeze) o.Freeze();
            }
            catch
            {
            }
        }

        internal static bool IsSupportedImageUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            return value.IndexOf("https://", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("www.aliyundrive.net/file/private/share", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("www.aliyundrive.net/file/public/share", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("drareria.aliyundrive.net/file/public/share", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static byte[] DownloadImageBytes(string url, string templateId, out string landInfo)
        {
            landInfo = string.Empty;
            try
            {
                // These flags are ORed into the process-wide ServicePointManager setting, so they
                // affect every later request in the process, not only this one.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11;
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls;
            }
            catch
            {
            }

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = StringTable.bgg(-533182930);
            request.UserAgent = StringTable.bgg(-533129164);
            // Timeout covers getting the response, and ReadWriteTimeout covers each read from the
            // stream; both are 8 seconds.
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.AllowAutoRedirect = true;
            request.KeepAlive = true;
            try
            {
                // Uses the system proxy with the signed-in user's credentials; a failure while
                // setting it up is ignored and the request goes out as already configured.
                request.Proxy = WebRequest.GetSystemWebProxy();
                if (request.Proxy != null)
                {
                    request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                request.Credentials = null;
            }
            catch
            {
            }

            // GetResponse throws WebException for error status codes and timeouts, and this method
            // does not catch it, so callers must.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var responseStream = response.GetResponseStream())
                {
                    using (var buffer = new MemoryStream())
                    {
                        int status = (int)response.StatusCode;
                        if (responseStream == null)
                        {
                            landInfo = string.Format("HTTP状态 {0} ({1}), 响应为空", status, response.StatusCode);
                            // A missing response stream gives an empty array rather than null,
                            // with the status recorded in landInfo.
                            return new byte[0];
                        }

                        responseStream.CopyTo(buffer);
                        byte[] bytes = buffer.ToArray();
                        landInfo = string.Format("HTTP状态 {0} ({1}), content-type={2} size={3} ", status, response.StatusCode, response.ContentType, bytes.Length, TruncateForLog(url, 64));
                        return bytes;
                    }
                }
            }
        }

        internal static bool IsBase64String(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Values containing the case-sensitive word "Base64", or "data:", are rejected
            // outright, so data URIs are never taken for bare Base64.
            if (value.IndexOf("Base64", StringComparison.Ordinal) >= 0 ||
                value.IndexOf("data:", StringComparison.Ordinal) >= 0) return false;

            for (int i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (char.IsWhiteSpace(ch)) continue;
                // Accepts both the standard and the URL-safe alphabet, plus padding; length and
                // padding position are not checked, so "abc-_==" passes.
                bool isB64OrUrl = (ch >= 'A' && ch <= 'Z') ||
                                  (ch >= 'a' && ch <= 'z') ||
                                  (ch >= '0' && ch <= '9') ||
                                  ch == '+' || ch == '/' || ch == '=' ||
                                  ch == '-' || ch == '_';
                if (!isB64OrUrl) return false;
            }
            return true;
        }

        internal static string NormalizeBase64(string value, out string landNormalizeInfo)
        {
            landNormalizeInfo = string.Empty;
            // Whitespace is dropped and the URL-safe '-' and '_' become '+' and '/'; for example,
            // "ab-c _d" becomes "ab+c/d".
            if (string.IsNullOrWhiteSpace(value)) return null;

            var sb = new System.Text.StringBuilder(value.Length);
            bool hadWhitespace = false;
            bool convertedUrlSafe = false;

            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsWhiteSpace(c))
                {
                    hadWhitespace = true;
                    continue; // 去除空格
                }
                if (c == '-')
                {
                    convertedUrlSafe = true;
                    sb.Append('+');
                }
                else if (c == '_')
                {
                    convertedUrlSafe = true;
                    sb.Append('/');
                }
                else
                {
                    sb.Append(c);
                }
            }

            string base64 = sb.ToString();
            if (base64.Length == 0) return null;

            // Padding comes from the length remainder: "ab+c/d" has length 6, remainder 2, and
            // becomes "ab+c/d==". Input that already has padding has remainder 0 and is left
            // alone.
            int mod = base64.Length % 4;
            if (mod == 2)
            {
                base64 += "==";
                landNormalizeInfo = "缩放长度已修补到两个（= = ）";
            }
            else if (mod == 3)
            {
                base64 += "=";
                landNormalizeInfo = "缩放长度已修补到单个（=）";
            }
            else if (mod == 1)
            {
                // Remainder 1 cannot be valid Base64 padding, so only a note is recorded and the
                // string is returned unpadded, for the decoder to reject.
                landNormalizeInfo = "长度剩余1标绑定符具有背影，请返回null";
            }

            // Notes are joined with commas, so landNormalizeInfo can describe padding, whitespace
            // and URL-safe conversion together.
            if (hadWhitespace)
            {
                landNormalizeInfo = string.IsNullOrEmpty(landNormalizeInfo) ? "已去除空格" : landNormalizeInfo + ",已去除空格";
            }
            if (convertedUrlSafe)
            {
                landNormalizeInfo = string.IsNullOrEmpty(landNormalizeInfo) ? "已将 - _ 转换到清 + /" : landNormalizeInfo + ",已将 - _ 转换到清 + /";
            }

            return base64;
        }

        internal static string TruncateForLog(string value, int max)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // CR and LF are removed before cutting, so a log entry stays on one line; a
            // 100-character value with max 64 becomes 64 characters plus "...".
            value = value.Replace("\r", string.Empty).Replace("\n", string.Empty);
            return value.Length <= max ? value : value.Substring(0, max) + "...";
        }

        /// <summary>
        /// 将后端返回的封面键/相对路径转换为UI可用地址。
        /// </summary>
        private static string ResolveCoverUrlForUi(string coverUrl)
        {
            // Unlike ResolvePublicCoverUrlForUi, a blank input here resolves to the default pack
            // URI, not to an empty string.
            if (string.IsNullOrWhiteSpace(coverUrl)) return DefaultCoverUri;
            coverUrl = coverUrl.Trim();
            // Values starting with the first table prefix get a second table prefix in front of
            // them; absolute http or https addresses are returned unchanged.
            if (coverUrl.StartsWith(StringTable.bgg(-533135007), StringComparison.Ordinal))
            {
                return StringTable.bgg(-533135000) + coverUrl;
            }
            if (coverUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                coverUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return coverUrl;
            }
            // Anything else is treated as a relative key or path and combined through
            // DrareriaEnvironment.Combine.
            return SilverUtil.Configuration.DrareriaEnvironment.Combine(coverUrl);
        }

        private static string ResolvePublicCoverUrlForUi(string coverUrl)
        {
            // Blank, data-URI and bare Base64 sources all give an empty string, so the bound
            // CoverUrl never holds inline image data.
            if (string.IsNullOrWhiteSpace(coverUrl)) return string.Empty;
            coverUrl = coverUrl.Trim();

            if (coverUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            // Base64 不提供 CoverUrl。
            if (coverUrl.Length >= 64 && IsBase64String(coverUrl))
            {
                return string.Empty;
            }

            return ResolveCoverUrlForUi(coverUrl);
        }
    }
}
