using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// One hit of a file search, with the order and customer the file belongs to.
    /// </summary>
    public class FileSearchItem
    {
        public DateTime AddedAt { get; set; }
        public string CustomerName { get; set; }
        public string FileKey { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string Kind { get; set; }
        public string OrderName { get; set; }
        public string OrderNo { get; set; }
    }
}
