using System;
using System.Collections.Generic;

namespace DrareriaShared.UI.Models
{
    public static class QuoteSourceFilePolicy
    {
        /// <summary>
        /// Rows of unsaved documents are counted and left out, rows without an existing file too;
        /// each file is taken once (paths ignore case) while the total stays within maxBytes.
        /// </summary>
        public static QuoteSourceFileSelection Select(IEnumerable<QuoteSourceFileCandidate> candidates, long maxBytes)
        {
            var selection = new QuoteSourceFileSelection();
            if (candidates == null) return selection;
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (QuoteSourceFileCandidate c in candidates)
            {
                if (c == null) continue;
                if (c.DocDirty)
                {
                    selection.RowsDirty++;
                    continue;
                }
                if (string.IsNullOrEmpty(c.FilePath) || !c.FileExists)
                {
                    selection.RowsWithoutFile++;
                    continue;
                }
                if (taken.Contains(c.FilePath) || selection.TotalBytes + c.SizeBytes > maxBytes)
                {
                    continue;
                }
                taken.Add(c.FilePath);
                selection.Files.Add(new QuoteSourceFileEntry { Path = c.FilePath, SizeBytes = c.SizeBytes });
                selection.TotalBytes += c.SizeBytes;
            }
            return selection;
        }
    }
}
