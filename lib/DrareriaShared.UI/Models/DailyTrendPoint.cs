using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// One day's figures on a trend. Date is kept as text, and business and previous profit may be
    /// null.
    /// </summary>
    public class DailyTrendPoint
    {
        public decimal Amount { get; set; }
        public decimal? BusinessMoney { get; set; }
        public decimal CurrentProfitMoney { get; set; }
        public string Date { get; set; }
        public int OrderCount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal? PreviousProfitMoney { get; set; }
    }
}
