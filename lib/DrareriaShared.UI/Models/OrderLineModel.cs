using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class OrderLineModel
    {
        public decimal Amount { get; set; }
        public bool CopyProductImage { get; set; }
        /// <summary>
        /// Width and Height may be null for a line without a size.
        /// </summary>
        public double? Height { get; set; }
        public string ImagePath { get; set; }
        public string LineId { get; set; }
        public string LinkedAttachmentId { get; set; }
        public string LinkedAttachmentName { get; set; }
        public string LinkedAttachmentUrl { get; set; }
        public string MarkGuid { get; set; }
        /// <summary>
        /// Material, MaterialId and MaterialName are independent, so setting one leaves the others
        /// as they were.
        /// </summary>
        public string Material { get; set; }
        public string MaterialId { get; set; }
        public string MaterialName { get; set; }
        public bool MinChargeHit { get; set; }
        public string PriceReason { get; set; }
        public PriceSource PriceSource { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public string ProductType { get; set; }
        public int Quantity { get; set; }
        public string Remark { get; set; }
        public int SeqNo { get; set; }
        public string Status { get; set; }
        public string ThumbnailUrl { get; set; }
        public string Unit { get; set; }
        public decimal UnitPrice { get; set; }
        public double? Width { get; set; }
    

        /// <summary>
        /// Read-only alias of Amount. It is not recomputed from UnitPrice and Quantity.
        /// </summary>
        public decimal Subtotal => Amount;
}
}
