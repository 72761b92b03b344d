using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// What a plan allows: numeric limits and feature switches. OrderFlowGranularity is free text,
    /// not an enum.
    /// </summary>
    public class Entitlements
    {
        public int AiPointsMonthly { get; set; }
        public int CloudStorageGB { get; set; }
        public int MaxMonthlyOrders { get; set; }
        public int MaxStaff { get; set; }
        public bool MobileAccess { get; set; }
        public bool MultiStore { get; set; }
        public string OrderFlowGranularity { get; set; }
        public bool PerformanceReport { get; set; }
        public bool PermissionManagement { get; set; }
        public bool StaffAssignEnabled { get; set; }
        public bool WatermarkFree { get; set; }
    }
}
