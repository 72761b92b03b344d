using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PerformanceReport
    {
        public List<PerformanceItem> Items { get; set; }
        public string Month { get; set; }
    }
}
