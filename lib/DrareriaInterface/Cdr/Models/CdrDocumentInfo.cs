namespace DrareriaInterface.Cdr.Models
{
    /// <summary>The active document. An empty instance stands for "no document".</summary>
    public class CdrDocumentInfo
    {
        public string Path { get; set; }

        public string FileName { get; set; }

        public string FullFileName { get; set; }

        public string DocId { get; set; }

        public int Pages { get; set; }

        public double PageWidth { get; set; }

        public double PageHeight { get; set; }

        public int PageIndex { get; set; }

        public string PageName { get; set; }

        public bool? IsDirty { get; set; }

        /// <summary>The full file name when the bridge gave one, else the path.</summary>
        public string FullPath
        {
            get { return string.IsNullOrEmpty(FullFileName) ? Path : FullFileName; }
        }
    }
}
