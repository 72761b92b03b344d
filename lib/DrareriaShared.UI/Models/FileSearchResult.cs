using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class FileSearchResult
    {
        public List<FileSearchItem> Items { get; set; }
        public int Total { get; set; }
    }
}
