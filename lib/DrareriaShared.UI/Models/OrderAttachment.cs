using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// A file attached to an order.
    /// </summary>
    public class OrderAttachment
    {
        public DateTime AddedAt { get; set; }
        public string AddedBy { get; set; }
        public StaffMemberBrief AddedByMember { get; set; }
        public string AddedByMemberName { get; set; }
        public string AttachmentId { get; set; }
        public string DownloadUrl { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public long FileSize { get; set; }
        public string Kind { get; set; }
        public string ThumbnailUrl { get; set; }
    

        /// <summary>
        /// Exact, case-sensitive match, so "invoice" in lower case is not an invoice.
        /// </summary>
        public bool IsInvoice => Kind == "INVOICE";
}
}
