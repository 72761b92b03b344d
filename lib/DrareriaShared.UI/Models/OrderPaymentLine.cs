using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// One payment entry. Amount, TotalAmount and ReceiptTotal are set separately, and none is
    /// computed from another or from Allocations.
    /// </summary>
    public class OrderPaymentLine
    {
        public List<AllocationRow> Allocations { get; set; } = new List<AllocationRow>();
        public decimal Amount { get; set; }
        public bool IsShared { get; set; }
        public bool IsVoided { get; set; }
        public string Method { get; set; }
        public string Note { get; set; }
        public string Operator { get; set; }
        public string OperatorName { get; set; }
        public int OrderCount { get; set; }
        /// <summary>
        /// Not nullable, so an unset PaidAt reads as DateTime.MinValue.
        /// </summary>
        public DateTime PaidAt { get; set; }
        public string ReceiptNo { get; set; }
        public decimal ReceiptTotal { get; set; }
        public string ReceiptTotalDisplay { get; set; }
        public string Status { get; set; }
        public decimal TotalAmount { get; set; }
        public string VoucherPath { get; set; }
    }
}
