using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// An order with its lines, payments, attachments, stages and logs. Amount, Balance and
    /// UnpaidAmount are computed from the stored totals on each read.
    /// </summary>
    public class OrderModel
    {
        /// <summary>The stage the order is in now: the stage whose code is <see cref="CurrentStage"/>.</summary>
        public StageRecord ActiveStage => Stages?.FirstOrDefault(s => s.StageCode == CurrentStage);
        /// <summary>
        /// Example: a total of 500 with a discount of 50 gives 450.
        /// </summary>
        public decimal Amount => TotalAmount - DiscountAmount;
        public string AssignedTo { get; set; }
        public StaffMemberBrief Assignee { get; set; }
        /// <summary>
        /// The collections start empty, and ObservableCollection lets bound views follow added and
        /// removed items.
        /// </summary>
        public ObservableCollection<OrderAttachment> Attachments { get; set; } = new ObservableCollection<OrderAttachment>();
        /// <summary>
        /// Example: 450 due with 300 paid leaves 150; an overpaid order gives a negative balance.
        /// </summary>
        public decimal Balance => Amount - PaidAmount;
        /// <summary>Nothing is paid on it yet: the order list refuses to cancel a paid order.</summary>
        public bool CanCancel => PaidAmount == 0;
        public DateTime? CancelledAt { get; set; }
        public bool CanHardDelete { get; set; }
        public DateTime? CompletedAt { get; set; }
        public DateTime? ConfirmedAt { get; set; }
        public string ContactPhone { get; set; }
        public int? ContactPhoneId { get; set; }
        public DateTime CreatedAt { get; set; }
        public int CreatedBy { get; set; }
        public StaffMemberBrief Creator { get; set; }
        public string CreatorAccount { get; set; }
        /// <summary>
        /// ActiveStage compares this code exactly and case-sensitively with each stage's StageCode,
        /// and no match gives null.
        /// </summary>
        public string CurrentStage { get; set; }
        public string Customer => CustomerName;
        public string CustomerDisplay { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public int CustomerPhoneId { get; set; }
        public string DeliveryAddress { get; set; }
        public DateTime? DeliveryDeadline { get; set; }
        public string DeliveryType { get; set; }
        public decimal? DepositAmount { get; set; }
        public DateTime? DesignDoneAt { get; set; }
        public string DesignStatus { get; set; }
        public decimal DiscountAmount { get; set; }
        public int HasPendingAdvanceRequest { get; set; }
        public bool Invoiced { get; set; }
        public DateTime? InvoicedAt { get; set; }
        public string InvoicedDisplay { get; set; }
        /// <summary>
        /// Only IsDeleted is stored; IsActive is its negation.
        /// </summary>
        public bool IsActive => !IsDeleted;
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Any mode other than quotation, null included, counts as formal.
        /// </summary>
        public bool IsFormal => !IsQuotation;
        /// <summary>The new-order dialog saves the mode "quotation", the order detail reads "QUOTATION".</summary>
        public bool IsQuotation => string.Equals(OrderMode, "quotation", StringComparison.OrdinalIgnoreCase);
        public bool IsReceiptCancelled { get; set; }
        public bool IsUnsettledReceivable { get; set; }
        public bool IsUrgent { get; set; }
        public ObservableCollection<OrderLineModel> Lines { get; set; } = new ObservableCollection<OrderLineModel>();
        public ObservableCollection<OperationLogEntry> Logs { get; set; } = new ObservableCollection<OperationLogEntry>();
        public string MemberId { get; set; }
        public string No { get; set; }
        public string Order { get; set; }
        /// <summary>
        /// Alias of CreatedAt; Ordered is a separate nullable field.
        /// </summary>
        public DateTime OrderDate => CreatedAt;
        public DateTime? Ordered { get; set; }
        public int OrderFlags { get; set; }
        public string OrderId { get; set; }
        public string OrderMode { get; set; }
        public string OrderName { get; set; }
        public string OrderNo { get; set; }
        public decimal PaidAmount { get; set; }
        public DateTime? PaidAt { get; set; }
        /// <summary>
        /// A new list copied from Payments on each read, so adding to it leaves Payments unchanged.
        /// </summary>
        public List<PaymentRecordModel> PaymentRecords => Payments?.ToList();
        public ObservableCollection<PaymentRecordModel> Payments { get; set; } = new ObservableCollection<PaymentRecordModel>();
        public string PaymentStatus { get; set; }
        public string PreviousStatus { get; set; }
        /// <summary>
        /// The order list's status tab code: unset, "A" (已取消) for a cancelled order; the demo's cancel
        /// sets "已作废", which puts the order in its recycle bin.
        /// </summary>
        public string PrintStatus { get => printStatus ?? (Status == OrderStatus.Cancelled ? "A" : null); set => printStatus = value; }
        /// <summary>
        /// Once set, even to empty text, PrintStatus stops following Status. Setting it to null
        /// restores the fallback.
        /// </summary>
        private string printStatus;
        public string PrioritySortValue { get; set; }
        public string ProcessingStatus { get; set; }
        public string ProductSummary { get; set; }
        /// <summary>
        /// The order's document number; unset, its number after the letter of its mode that the order
        /// list's mode filter looks for: "A" (☆ 精简) for a quotation, "F" (★ 普通) for a formal order.
        /// </summary>
        public string ReceiptNo { get => receiptNo ?? (string.Equals(OrderMode, "quotation", StringComparison.OrdinalIgnoreCase) ? "A" : "F") + OrderNo; set => receiptNo = value; }
        /// <summary>
        /// Uses the same case-blind mode test as IsQuotation. Example: quotation 1024 reads "A1024"
        /// and any other mode "F1024"; a null OrderNo gives the letter alone.
        /// </summary>
        private string receiptNo;
        public string Remark { get; set; }
        public StaffMemberBrief Reviewer { get; set; }
        public DateTime? SettledAt { get; set; }
        public string StageCode { get; set; }
        public DateTime StageEnteredAt { get; set; }
        public string StageName { get; set; }
        public ObservableCollection<StageRecord> Stages { get; set; } = new ObservableCollection<StageRecord>();
        public string StageStatus { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Unset, the text comes from OrderStatus.ToDisplay. An unknown code shows as itself and a
        /// null one as empty text.
        /// </summary>
        private string _statusDisplay;
        public string StatusDisplay { get => _statusDisplay ?? OrderStatus.ToDisplay(Status); set => _statusDisplay = value; }
        public string ThumbnailUrl { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Alias of Balance, so it is negative when the order is overpaid.
        /// </summary>
        public decimal UnpaidAmount => Balance;
        public DateTime? UpdatedAt { get; set; }
        public string Urgency { get; set; }
        public string WechatSourceName { get; set; }
    

        public int RowIndex { get; set; }
}
}
