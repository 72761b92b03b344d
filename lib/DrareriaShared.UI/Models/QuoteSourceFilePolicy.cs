using System;
using System.Collections.Generic;

namespace DrareriaShared.UI.Models
{
    public static class QuoteSourceFilePolicy
    {
        /// <summary>
        /// Each saved file once, in row order, while the total stays within <paramref name="maxTotalBytes"/>.
        /// Rows whose document has no saved file, or unsaved changes, are counted instead.
        /// </summary>
        public static QuoteSourceFileSelection Select(List<QuoteSourceFileCandidate> candidates, long maxTotalBytes)
        {
            var selection = new QuoteSourceFileSelection();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (candidates == null) return selection;
            foreach (var c in candidates)
            {
                if (c == null) continue;
                if (c.DocDirty) { selection.RowsDirty++; continue; }
                if (string.IsNullOrEmpty(c.FilePath) || !c.FileExists) { selection.RowsWithoutFile++; continue; }
                if (!seen.Add(c.FilePath)) continue;
                if (selection.TotalBytes + c.SizeBytes > maxTotalBytes) continue;
                selection.Files.Add(new QuoteSourceFileEntry { Path = c.FilePath, SizeBytes = c.SizeBytes });
                selection.TotalBytes += c.SizeBytes;
            }
            return selection;
        }
    }
}
