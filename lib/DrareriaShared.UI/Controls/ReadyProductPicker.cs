using System;
using System.Collections.Generic;
using System.Linq;
using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Controls
{
    /// <summary>Picks a ready-made product to add to an order as a line.</summary>
    public class ReadyProductPicker : PickerPopup
    {
        private List<Product> _products = new List<Product>();

        /// <summary>Raised with the product the user picked.</summary>
        public event Action<Product> ProductPicked;

        public IEnumerable<Product> Products
        {
            get => _products;
            set { _products = value?.Where(p => p != null && p.IsActive).ToList() ?? new List<Product>(); SetItems(_products); }
        }

        protected override string NameOf(object item) => (item as Product)?.Name;

        protected override void OnPicked(object item) => ProductPicked?.Invoke(item as Product);
    }
}
