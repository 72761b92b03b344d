using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class AiUsageReport
    {
        public List<AiUsageItem> Items { get; set; } = new List<AiUsageItem>();
        public string Month { get; set; }
    }
}
