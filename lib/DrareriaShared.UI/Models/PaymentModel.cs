using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PaymentModel
    {
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<PaymentAllocation> Allocations { get; set; } = new List<PaymentAllocation>();
        public string AmountDisplay { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        /// <summary>
        /// Follows IsVoided only; VoidedAt is not read, so setting it alone does not make the
        /// payment inactive.
        /// </summary>
        public bool IsActive => !IsVoided;
        public bool IsOverpay { get; set; }
        public bool IsShared { get; set; }
        public bool IsVoided { get; set; }
        public string Method { get; set; }
        public string Note { get; set; }
        public StaffMemberBrief OperatorMember { get; set; }
        public string OperatorName { get; set; }
        public int OrderCount { get; set; }
        public DateTime PaidAt { get; set; }
        public string PaymentType { get; set; }
        public string ReceiptNo { get; set; }
        public decimal TotalAmount { get; set; }
        public DateTime? VoidedAt { get; set; }
        public string VoidReason { get; set; }
        public string VoucherPath { get; set; }
    

        /// <summary>
        /// Read-only alias of TotalAmount; set TotalAmount to change it.
        /// </summary>
        public decimal Amount => TotalAmount;

        public string PaymentStatus { get; set; }
}
}
