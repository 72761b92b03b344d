using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class ProductTemplate
    {
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<ProductTemplateItem> Items { get; set; } = new List<ProductTemplateItem>();
        public string Name { get; set; }
    }
}
