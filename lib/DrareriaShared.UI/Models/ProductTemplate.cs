using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class ProductTemplate
    {
        public List<ProductTemplateItem> Items { get; set; }
        public string Name { get; set; }
    }
}
