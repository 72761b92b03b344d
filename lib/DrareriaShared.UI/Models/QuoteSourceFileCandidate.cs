namespace DrareriaShared.UI.Models
{
    /// <summary>One quote row's source file as found on disk.</summary>
    public class QuoteSourceFileCandidate
    {
        public string DocId { get; set; }
        public string FilePath { get; set; }
        /// <summary>The document has unsaved changes, so the file on disk is not what was marked.</summary>
        public bool DocDirty { get; set; }
        public bool FileExists { get; set; }
        public long SizeBytes { get; set; }
    }
}
