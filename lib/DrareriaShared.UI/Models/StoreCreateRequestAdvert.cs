using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class StoreCreateRequestAdvert
    {
        /// <summary>
        /// DurationSeconds and SortOrder are strings; nothing here parses or checks them.
        /// </summary>
        public string DurationSeconds { get; set; }
        public string FileKey { get; set; }
        public string SortOrder { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
    }
}
