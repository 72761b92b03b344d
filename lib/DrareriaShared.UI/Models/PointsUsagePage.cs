using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PointsUsagePage
    {
        public List<PointsUsageEntry> Items { get; set; } = new List<PointsUsageEntry>();
        /// <summary>
        /// Set on its own; it need not equal Items.Count.
        /// </summary>
        public int Total { get; set; }
    }
}
