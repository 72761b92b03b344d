using System.Collections.Generic;

namespace DrareriaShared.UI.Models
{
    /// <summary>The source files chosen for upload and what was left out.</summary>
    public class QuoteSourceFileSelection
    {
        public List<QuoteSourceFileEntry> Files { get; set; } = new List<QuoteSourceFileEntry>();
        public long TotalBytes { get; set; }
        public int RowsWithoutFile { get; set; }
        public int RowsDirty { get; set; }
    }
}
