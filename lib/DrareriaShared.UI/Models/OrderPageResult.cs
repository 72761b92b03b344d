using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// One page of orders with counts per status and dispatch tab. The counts are set separately
    /// and are not computed from Items.
    /// </summary>
    public class OrderPageResult
    {
        public int CancelledCount { get; set; }
        public int CompletedCount { get; set; }
        public int DispatchInProgressCount { get; set; }
        public int DispatchPendingAdvanceCount { get; set; }
        public int DispatchPendingCount { get; set; }
        public int DispatchRejectedCount { get; set; }
        public int DispatchSubmittedCount { get; set; }
        public int DispatchUnassignedCount { get; set; }
        public List<OrderModel> Items { get; set; } = new List<OrderModel>();
        public int PendingDesignCount { get; set; }
        public int TotalCount { get; set; }
    }
}
