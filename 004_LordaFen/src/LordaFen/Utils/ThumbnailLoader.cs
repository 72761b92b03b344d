/*
 * Decodes image files into frozen thumbnails of a requested width and keeps them in one
 * process-wide cache guarded by a single lock. A dictionary maps keys built from path, width and
 * file length to nodes of a list ordered from most to least recently used. Decoding happens
 * outside the lock; the result is then inserted and the tail evicted while the cache exceeds 64
 * entries or its pixel budget. Invalidate drops every width cached for one path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LordaFen.Common;
using SilverUtil.Logging;

namespace LordaFen.Utils
{
    /// <summary>
    /// 图片缩略图解码器，带 LRU + 像素预算缓存；失败统一返回 null。
    /// </summary>
    public static class ThumbnailLoader
    {
        /// <summary>
        /// 按 maxDecodeWidth（px）解码指定路径的图像；失败返回 null。
        /// 缓存使用 LRU + 像素预算，避免缩略图缓存占用过多内存。
        /// </summary>
        public static ImageSource Load(string path, int maxDecodeWidth)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // A non-positive width is logged and refused rather than passed to the decoder.
            if (maxDecodeWidth <= 0)
            {
                LocalLogger.Warn(
                    LocalLogger.Category.Error,
                    "ThumbnailLoader maxDecodeWidth <= 0, refusing decode: " + maxDecodeWidth + " path=" + path);
                return null;
            }

            string cacheKey;
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return null;
                // File length is part of the key, so a file rewritten at a different size misses
                // the cache, while one rewritten at the same length still hits unless Invalidate
                // is called.
                cacheKey = BuildCacheKey(path, maxDecodeWidth, fi.Length);

                lock (s_cacheLock)
                {
                    LinkedListNode<CacheEntry> cachedNode;
                    if (s_cache.TryGetValue(cacheKey, out cachedNode))
                    {
                        // Moving the hit node to the front marks it most recently used, so
                        // trimming evicts it last.
                        s_lru.Remove(cachedNode);
                        s_lru.AddFirst(cachedNode);
                        return cachedNode.Value.Image;
                    }
                }
            }
            catch (Exception ex)
            {
                // FileInfo construction or Exists can throw for malformed paths; this is logged
                // and returns no image.
                LocalLogger.Warn(
                    LocalLogger.Category.Error,
                    "ThumbnailLoader cache key failed, path=" + path + " msg=" + ex.Message);
                return null;
            }

            // Decoding outside the lock lets other threads use the cache while a slow file loads,
            // so two threads may decode the same key at once.
            ImageSource image = DecodeThumbnail(path, maxDecodeWidth);
            if (image == null) return null;

            lock (s_cacheLock)
            {
                LinkedListNode<CacheEntry> cachedNode;
                // If another thread stored this key during decoding, its image is returned and
                // this one is dropped, so the pixel total counts each key once.
                if (s_cache.TryGetValue(cacheKey, out cachedNode))
                {
                    return cachedNode.Value.Image;
                }

                long pixels = EstimatePixelCount(image);
                LinkedListNode<CacheEntry> node = s_lru.AddFirst(
                    new CacheEntry { Key = cacheKey, Image = image, Pixels = pixels });
                s_cache[cacheKey] = node;
                s_cachedPixels += pixels;
                // Trimming runs after the insert, and the new entry sits at the front, so it is
                // the last to go.
                TrimCacheLocked();
            }

            return image;
        }

        /// <summary>当前缩略图缓存条数（测试/诊断用）。</summary>
        public static int CachedCount
        {
            get { lock (s_cacheLock) { return s_cache.Count; } }
        }

        /// <summary>当前缩略图缓存估算像素数（测试/诊断用）。</summary>
        public static long CachedPixels
        {
            get { lock (s_cacheLock) { return s_cachedPixels; } }
        }

        /// <summary>
        /// 失效指定源文件的所有缓存；按路径前缀（path + "|"）匹配。
        /// </summary>
        public static void Invalidate(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // The trailing separator keeps "a.png" from matching keys of "a.png.bak".
            string prefix = path + "|";
            lock (s_cacheLock)
            {
                var toRemove = new List<string>();
                foreach (KeyValuePair<string, LinkedListNode<CacheEntry>> kv in s_cache)
                {
                    if (kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                        toRemove.Add(kv.Key);
                }
                foreach (string k in toRemove)
                {
                    LinkedListNode<CacheEntry> node = s_cache[k];
                    s_lru.Remove(node);
                    s_cache.Remove(k);
                    s_cachedPixels -= node.Value.Pixels;
                }
            }
        }

        private static string BuildCacheKey(string path, int maxDecodeWidth, long byteLength)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}|{1}|{2}", path, maxDecodeWidth, byteLength);
        }

        private static long EstimatePixelCount(ImageSource image)
        {
            var bitmap = image as BitmapSource;
            // Images that are not bitmaps count as zero pixels, so only the 64-entry cap limits
            // them.
            return bitmap == null ? 0L : (long)bitmap.PixelWidth * bitmap.PixelHeight;
        }

        private static ImageSource DecodeThumbnail(string path, int maxDecodeWidth)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // Setting only the width lets the decoder scale the height to keep the aspect
                // ratio; for example, a 4000×3000 photo at width 200 decodes to 200×150 = 30,000
                // pixels.
                bitmap.DecodePixelWidth = maxDecodeWidth;
                // OnLoad reads the whole file during EndInit, and IgnoreImageCache skips WPF's own
                // URI cache, so WPF reads a changed file again rather than reusing an earlier
                // decode.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
                bitmap.EndInit();
                // Freezing makes the bitmap read-only so the cached instance can be shared across
                // threads.
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(
                    LocalLogger.Category.Error,
                    "ThumbnailLoader.DecodeWithGohUtil failed, path=" + path + " msg=" + ex.Message);
                return null;
            }
        }

        private static void TrimCacheLocked()
        {
            // The pixel condition stops at one entry, so a single thumbnail larger than the budget
            // stays cached. Example: 1000×750 thumbnails are 750,000 pixels each, so the 22nd
            // insert brings the total to 16,500,000 and the oldest is evicted.
            while (s_lru.Count > 64 ||
                   (s_cachedPixels > MaxCachedPixels && s_lru.Count > 1))
            {
                LinkedListNode<CacheEntry> last = s_lru.Last;
                s_lru.RemoveLast();
                s_cache.Remove(last.Value.Key);
                s_cachedPixels -= last.Value.Pixels;
            }
        }

        /// <summary>
        /// Running total of Pixels over all cached entries; every insert and removal adjusts it
        /// under s_cacheLock.
        /// </summary>
        private static long s_cachedPixels;
        // ~64MB BGRA pixels.
        private const long MaxCachedPixels = 16000000L;
        /// <summary>
        /// Guards s_cache, s_lru and s_cachedPixels together, since the three must stay in step.
        /// </summary>
        private static readonly object s_cacheLock = new object();
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so differently cased spellings of one path
        /// are cached separately.
        /// </summary>
        private static readonly Dictionary<string, LinkedListNode<CacheEntry>> s_cache =
            new Dictionary<string, LinkedListNode<CacheEntry>>(StringComparer.Ordinal);
        /// <summary>
        /// The front holds the most recently used entry, and the tail is evicted first.
        /// </summary>
        private static readonly LinkedList<CacheEntry> s_lru = new LinkedList<CacheEntry>();

        /// <summary>
        /// Keeps its own key so that eviction from the list tail can remove the matching dictionary
        /// entry.
        /// </summary>
        private sealed class CacheEntry
        {
            public string Key;
            public ImageSource Image;
            public long Pixels;
        }
    }
}
