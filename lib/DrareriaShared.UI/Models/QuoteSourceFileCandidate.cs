namespace DrareriaShared.UI.Models
{
    /// <summary>The source document of one design row, as a candidate for upload.</summary>
    public class QuoteSourceFileCandidate
    {
        public string DocId { get; set; }
        public string FilePath { get; set; }
        public bool DocDirty { get; set; }
        public bool FileExists { get; set; }
        public long SizeBytes { get; set; }
    }
}
