using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PerformanceItem
    {
        public double AvgCycleDays { get; set; }
        public int MemberId { get; set; }
        public string Nickname { get; set; }
        public int OrderCount { get; set; }
        public int QuotationCount { get; set; }
        public string RoleName { get; set; }
        public string StaffNo { get; set; }
        /// <summary>
        /// Money is decimal; AvgCycleDays is a double and may carry fractions.
        /// </summary>
        public decimal TotalAmount { get; set; }
    }
}
