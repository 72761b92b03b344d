using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PaymentRecordModel
    {
        public decimal Amount { get; set; }
        /// <summary>
        /// ChannelCode and CreatedAt are read-only aliases of Method and PaidAt.
        /// </summary>
        public string ChannelCode => Method;
        public DateTime CreatedAt => PaidAt;
        public bool IsDeleted => !IsActive;
        public string Method { get; set; }
        public string Note { get; set; }
        public string OperatorName { get; set; }
        public DateTime PaidAt { get; set; }
        public string ReceiptNo { get; set; }
        public string Remark { get; set; }
        public DateTime? VoidedAt { get; set; }
        public string VoidReason { get; set; }
        public string VoucherPath { get; set; }
    

        /// <summary>
        /// Unlike PaymentModel, activity here follows VoidedAt: any void time makes the record
        /// inactive and IsDeleted true.
        /// </summary>
        public bool IsActive => VoidedAt == null;
}
}
