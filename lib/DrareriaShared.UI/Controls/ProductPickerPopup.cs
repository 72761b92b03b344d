using System;
using System.Collections.Generic;
using System.Linq;
using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Controls
{
    /// <summary>Picks one of the store's products.</summary>
    public class ProductPickerPopup : PickerPopup
    {
        private List<Product> _products = new List<Product>();
        private Product _selectedProduct;

        public event Action<Product> SelectedProductChanged;

        public IEnumerable<Product> Products
        {
            get => _products;
            set { _products = value?.ToList() ?? new List<Product>(); SetItems(_products); }
        }

        /// <summary>The picked product; setting it raises <see cref="SelectedProductChanged"/> when it changes.</summary>
        public Product SelectedProduct
        {
            get => _selectedProduct;
            set
            {
                if (ReferenceEquals(_selectedProduct, value)) return;
                _selectedProduct = value;
                SelectedProductChanged?.Invoke(value);
            }
        }

        /// <summary>Selects the product with this id, or none for an unknown or null id.</summary>
        public void SetSelectedProductById(string productId)
        {
            SelectedProduct = productId == null ? null : _products.FirstOrDefault(p => p.ProductId == productId);
        }

        protected override string NameOf(object item) => (item as Product)?.Name;

        protected override void OnPicked(object item) => SelectedProduct = item as Product;
    }
}
