using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// The figures on the store dashboard. The lists start empty, while AlertCounts,
    /// DispatchSummary and MyTasks have no default and stay null until set.
    /// </summary>
    public class DashboardStats
    {
        public int ActiveStaffMemberCount { get; set; }
        /// <summary>
        /// The nullable money fields use null for no figure, which a display has to keep apart from
        /// zero.
        /// </summary>
        public decimal? ActivityAwardMoney { get; set; }
        /// <summary>
        /// Null until set, unlike the list fields, so check it before indexing.
        /// </summary>
        public int[] AlertCounts { get; set; }
        public List<ChannelSummary> ChannelBreakdown { get; set; } = new List<ChannelSummary>();
        public int CompletedOrderCount { get; set; }
        public decimal? CurrentCommissionMoney { get; set; }
        public int CurrentOrderCount { get; set; }
        public decimal? CurrentOrderMoney { get; set; }
        public decimal? CurrentProfitCents { get; set; }
        public int CustomerAddressCount { get; set; }
        public int CustomerTagCount { get; set; }
        public int CustomerTotalCount { get; set; }
        public DispatchSummary DispatchSummary { get; set; }
        public int DistinctCustomerTagCount { get; set; }
        public decimal? GroupBuyCurrentCommissionMoney { get; set; }
        public int GroupBuyOrderCount { get; set; }
        public int Last24HourOrderCount { get; set; }
        public decimal? Last24HourOrderMoney { get; set; }
        public string Last24HourProfitLabel { get; set; }
        public decimal? Last24HourProfitMoney { get; set; }
        public int LowStockSkuCount { get; set; }
        public decimal? ManagementAwardMoney { get; set; }
        public decimal MonthPaid { get; set; }
        public decimal MonthRevenue { get; set; }
        public MyTasksSummary MyTasks { get; set; }
        public int NewCustomerCount { get; set; }
        public int NormalProductCount { get; set; }
        public int NormalSkuCount { get; set; }
        public decimal? OtherAwardMoney { get; set; }
        public int OutOfStockSkuCount { get; set; }
        public int PendingFinalizationCount { get; set; }
        public int PendingFulfillmentCount { get; set; }
        public int PendingGroupBuyCommissionCount { get; set; }
        public int PendingStockDeductionCount { get; set; }
        public int PendingStockReturnCount { get; set; }
        public int PendingV2FinalizationCount { get; set; }
        public decimal? PerformanceAwardMoney { get; set; }
        public decimal? PlatformAwardMoney { get; set; }
        /// <summary>
        /// Whole numbers held as long, unlike CurrentProfitCents, which is decimal; mixing them
        /// needs a cast.
        /// </summary>
        public long? PreviousFinalizedProfitCents { get; set; }
        public long? PreviousFinalizedRefundCents { get; set; }
        public int PreviousOrderCount { get; set; }
        public decimal? PreviousOrderMoney { get; set; }
        public int ProductCategoryCount { get; set; }
        public decimal? QuotaAwardMoney { get; set; }
        /// <summary>
        /// Kept as text rather than a DateTime; nothing here parses it.
        /// </summary>
        public string RefreshedAt { get; set; }
        /// <summary>
        /// A double, unlike the decimal money fields, so it is not exact for decimal fractions.
        /// </summary>
        public double SettlementRate { get; set; }
        public int SkuCategoryCount { get; set; }
        public int StaffMemberCount { get; set; }
        public List<StageCountItem> StageSummary { get; set; } = new List<StageCountItem>();
        public decimal? StockAmount { get; set; }
        public int TodayOrders { get; set; }
        public decimal TodayPayment { get; set; }
        public List<DebtorSummary> TopDebtors { get; set; } = new List<DebtorSummary>();
        public int UnpaidOrders { get; set; }
        public decimal UnpaidTotal { get; set; }
    }
}
