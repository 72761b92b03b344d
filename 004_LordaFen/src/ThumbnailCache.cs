/*
 * Fetches remote images through the bridge's HTTP service and decodes them into frozen bitmaps,
 * keeping one task per URL for the life of the process. Callers asking for the same URL share the
 * stored task. A failed fetch stores its null result as well, so that URL is not fetched again.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows.Media;
using LordaFen;
using LordaFen.Common;
using LordaFen.ViewModels;
using SilverUtil.Logging;

/// <summary>
/// 远程图片加载器。进程内缓存 + 单飞，避免同一张图重复 HTTP。
/// 失败时返回 Task 完成但 result == null，由调用方 fallback。
/// </summary>
internal static class ThumbnailCache
{
    /// <summary>
    /// Keys compare ignoring case, so URLs that differ only in letter case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<ImageSource>> _cache
        = new ConcurrentDictionary<string, Task<ImageSource>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 取图片的 ImageSource（已 Freeze，可跨线程绑定）。
    /// remoteUrl 为空或为 data: URI 时立即完成 null，由调用方 fallback。
    /// alt 仅用于日志。
    /// </summary>
    public static Task<ImageSource> GetThumbnailAsync(string remoteUrl, string alt)
    {
        if (string.IsNullOrWhiteSpace(remoteUrl))
            return Task.FromResult<ImageSource>(null);
        // Trimming before the lookup makes URLs that differ only in surrounding whitespace share
        // one key.
        remoteUrl = remoteUrl.Trim();
        if (remoteUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult<ImageSource>(null);
        return _cache.GetOrAdd(remoteUrl, url => Task.Run(() => FetchImage(url, alt)));
    }

    private static ImageSource FetchImage(string url, string alt)
    {
        try
        {
            LocalLogger.Info("SvgThumbnailLoader", "fetch alt=" + alt + " url=" + PromptCommunityTemplateSummaryVm.TruncateForLog(url, 64));
            // A missing HTTP service or an empty body returns null without throwing.
            var bytes = AttachBridge.Services.Http?.GetBytes(url, 30000);
            if (bytes == null || bytes.Length == 0) return null;
            // PNG / 各类光栅格式 - 走 BitmapImage
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole stream during EndInit, so decode errors surface inside this
            // try and the stream is not needed afterwards.
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bi.StreamSource = new System.IO.MemoryStream(bytes);
            bi.EndInit();
            PromptCommunityTemplateSummaryVm.FreezeSafely(bi);
            LocalLogger.Info("SvgThumbnailLoader", "fetched alt=" + alt + " url=" + PromptCommunityTemplateSummaryVm.TruncateForLog(url, 64));
            return bi;
        }
        catch (Exception ex)
        {
            // Any failure is logged with a shortened URL and becomes a null result.
            LocalLogger.Warn("SvgThumbnailLoader", "fetch fail alt=" + alt + " err=" + ex.Message + " url=" + PromptCommunityTemplateSummaryVm.TruncateForLog(url, 64));
            return null;
        }
    }
}
