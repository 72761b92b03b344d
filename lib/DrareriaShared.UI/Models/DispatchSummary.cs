using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// Dispatch counts on the dashboard; DashboardStats holds null here until set.
    /// </summary>
    public class DispatchSummary
    {
        public int PendingAdvanceCount { get; set; }
        public int UnassignedCount { get; set; }
    }
}
