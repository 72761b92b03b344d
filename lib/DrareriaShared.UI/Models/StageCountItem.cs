using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class StageCountItem
    {
        /// <summary>
        /// Color is kept as a string; nothing here parses it.
        /// </summary>
        public string Color { get; set; }
        public int Count { get; set; }
        public string StageCode { get; set; }
        public string StageName { get; set; }
    }
}
