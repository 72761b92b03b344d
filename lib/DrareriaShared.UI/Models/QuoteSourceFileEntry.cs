namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// One selected file; a path never appears twice in a selection.
    /// </summary>
    public class QuoteSourceFileEntry
    {
        public string Path { get; set; }
        public long SizeBytes { get; set; }
    }
}
