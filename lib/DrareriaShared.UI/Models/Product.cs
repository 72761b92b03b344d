using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class Product
    {
        public string CategoryId { get; set; }
        public string CategoryName { get; set; }
        public DateTime CreatedAt { get; set; }
        public double? DefaultHeight { get; set; }
        public double? DefaultWidth { get; set; }
        /// <summary>The same id as <see cref="ProductId"/>.</summary>
        public string Id { get => ProductId; set => ProductId = value; }
        public string ImageFileKey { get; set; }
        public string ImageUrl { get; set; }
        public bool IsActive { get; set; }
        /// <summary>Still offered by the store (an inactive product keeps its name on old quotes).</summary>
        public bool IsAvailable => IsActive;
        public bool IsInactive => !IsActive;
        public string Kind { get; set; }
        public string Name { get; set; }
        public string ProductId { get; set; }
        public string Remark { get; set; }
        public long SalePriceFen { get; set; }
        public int SortOrder { get; set; }
        public string Unit { get; set; }
        public DateTime UpdatedAt { get; set; }
    

        /// <summary>A ready-made product: sold as it is, priced by its sale price (the new-order dialog's ready products).</summary>
        public const string KindReady = "custom";

        /// <summary>A template product: made to the customer's size and material; a product of no kind is one.</summary>
        public const string KindTemplate = "product";

        /// <summary>The category id of products that belong to no category.</summary>
        public const string DefaultCategoryId = "0";
}
}
