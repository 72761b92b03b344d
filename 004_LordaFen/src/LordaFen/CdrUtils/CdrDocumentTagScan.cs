/*
 * Holds one parsed document tag scan: document identity and page counts, plus the per-shape rows
 * that TryParseDocumentTags appends in envelope order into an Items list that is never null.
 */
using System.Collections.Generic;

namespace LordaFen.CdrUtils
{
    /// <summary>Result of CDR_CollectDocumentTags.</summary>
    public sealed class CdrDocumentTagScan
    {
        public string DocId { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FullFileName { get; set; }
        public int PageCount { get; set; }
        public int ActivePage { get; set; }
        public readonly List<CdrDocumentTagInfo> Items = new List<CdrDocumentTagInfo>();
    }
}
