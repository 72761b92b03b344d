using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class ProductTemplateItem
    {
        /// <summary>
        /// Sizes are nullable; either side may be missing.
        /// </summary>
        public double? Height { get; set; }
        public string MaterialId { get; set; }
        public string MaterialName { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public double? Width { get; set; }
    }
}
