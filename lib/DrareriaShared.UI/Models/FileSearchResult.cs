using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// One page of file hits. Total is set separately and can differ from Items.Count.
    /// </summary>
    public class FileSearchResult
    {
        public List<FileSearchItem> Items { get; set; } = new List<FileSearchItem>();
        public int Total { get; set; }
    }
}
