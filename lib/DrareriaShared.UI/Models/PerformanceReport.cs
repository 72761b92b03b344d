using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PerformanceReport
    {
        /// <summary>
        /// Starts empty rather than null, so items can be added without a check.
        /// </summary>
        public List<PerformanceItem> Items { get; set; } = new List<PerformanceItem>();
        public string Month { get; set; }
    }
}
