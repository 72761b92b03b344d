using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class AiUsageReport
    {
        public List<AiUsageItem> Items { get; set; }
        public string Month { get; set; }
    }
}
