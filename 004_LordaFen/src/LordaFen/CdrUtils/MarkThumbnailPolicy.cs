/*
 * Prepares thumbnail export for scanned marks and collects the exported files. BuildExportBatches
 * groups mark Guids by page and splits each page into fixed-size batches. BuildMap reads each
 * successfully exported file into a map keyed by Guid. It accepts a file only when
 * IsInsideDirectory places it under the given export directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LordaFen.CdrUtils
{
    public static class MarkThumbnailPolicy
    {
        /// <summary>
        /// 判断文件是否位于指定目录之内。
        /// </summary>
        public static bool IsInsideDirectory(string filePath, string directory)
        {
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(directory)) return false;
            try
            {
                var fullPath = Path.GetFullPath(filePath);
                var fullDir = Path.GetFullPath(directory);
                // The trailing separator stops a sibling such as "C:\out2\a.png" from matching the
                // directory "C:\out"; the prefix test ignores case, and any path error from
                // GetFullPath yields false.
                if (!fullDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    fullDir += Path.DirectorySeparatorChar;
                return fullPath.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static List<ThumbnailPageBatch> BuildExportBatches(IEnumerable<CdrDocumentTagInfo> items, int batchSize = 20)
        {
            var batches = new List<ThumbnailPageBatch>();
            if (items == null) return batches;
            // A batch size of zero or less falls back to 20.
            if (batchSize <= 0) batchSize = 20;

            var pageOrder = new List<int>();
            var byPage = new Dictionary<int, List<string>>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                if (item == null || string.IsNullOrEmpty(item.Guid)) continue;
                // Repeated Guids are matched ordinally, and only the first occurrence is kept.
                if (!seen.Add(item.Guid)) continue;
                // Pages of zero or below are all grouped as page 0.
                var page = item.PageIndex > 0 ? item.PageIndex : 0;
                if (!byPage.TryGetValue(page, out var guids))
                {
                    guids = new List<string>();
                    byPage[page] = guids;
                    pageOrder.Add(page);
                }
                guids.Add(item.Guid);
            }

            // Pages come out in ascending order; within a page, Guids keep their input order.
            pageOrder.Sort(delegate(int left, int right) { return left.CompareTo(right); });
            foreach (var page in pageOrder)
            {
                var guids = byPage[page];
                // Example: 45 Guids on one page with a batch size of 20 give batches of 20, 20 and
                // 5.
                for (int i = 0; i < guids.Count; i += batchSize)
                {
                    var batch = new ThumbnailPageBatch { PageIndex = page };
                    batch.Guids.AddRange(guids.GetRange(i, Math.Min(batchSize, guids.Count - i)));
                    batches.Add(batch);
                }
            }
            return batches;
        }

        public static Dictionary<string, byte[]> BuildMap(
            IEnumerable<CdrTaggedImageItem> files,
            string directory,
            Func<string, byte[]> readBytes)
        {
            var map = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            if (files == null || readBytes == null) return map;
            foreach (var item in files)
            {
                // Skips null items, failed exports, items without a Guid, and files outside the
                // directory.
                if (item == null || !item.Ok || string.IsNullOrEmpty(item.Guid)) continue;
                if (string.IsNullOrEmpty(item.FilePath) || !IsInsideDirectory(item.FilePath, directory)) continue;
                try
                {
                    var bytes = readBytes(item.FilePath);
                    // Null or empty content is skipped, a later file with the same Guid overwrites
                    // an earlier one, and a read that throws just leaves that Guid out.
                    if (bytes != null && bytes.Length > 0) map[item.Guid] = bytes;
                }
                catch { }
            }
            return map;
        }
    }
}
