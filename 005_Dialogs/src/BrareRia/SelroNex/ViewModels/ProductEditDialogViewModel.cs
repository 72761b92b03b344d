/*
 * Backs a product edit dialog. The constructor either copies an existing Product into bindable
 * fields or fills in defaults for a new one, and it resolves the category against a filtered
 * option list. The view edits strings and flags through the properties and commands, and the sale
 * price is stored as a whole number of fen but shown as a yuan string. Three image fields (remote
 * URL, stored file key, local path) share one refresh routine, which keeps HasImage, ImageSource
 * and the clear command in step. Save closes the host dialog only when Name has text, and the
 * caller then reads BuildProduct to get the edited Product.
 */
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BrareRia.SelroNex.ViewModels
{
    internal sealed class ProductEditDialogViewModel : BindableBase
    {
        /// <summary>
        /// Fixed at construction by whether a product was passed; it drives IsNew and Title.
        /// </summary>
        private readonly bool _isNew;
        private string _productId;
        private string _name;
        private string _kind = Product.KindTemplate;
        private string _unit = "延米";
        private string _defaultWidth;
        private string _defaultHeight;
        /// <summary>
        /// Price in fen, hundredths of a yuan. This is the only price state; SalePriceYuan exposes
        /// it as text.
        /// </summary>
        private long _salePriceFen;
        private string _remark;
        private bool _isActive = true;
        private ProductCategory _selectedCategory;
        private readonly List<ProductCategory> _categoryOptions;
        private string _imageFileKey;
        private string _imageUrl;
        private string _localImagePath;

        public ProductEditDialogViewModel(Product product, ProductCategory defaultCategory, List<ProductCategory> categoryOptions, string defaultKind = null)
        {
            _isNew = product == null;
            // Options without a CategoryId are dropped, so every selectable category can be
            // matched by id; a null list becomes an empty one.
            _categoryOptions = (categoryOptions ?? new List<ProductCategory>()).Where(c => !string.IsNullOrEmpty(c.CategoryId)).ToList() ?? new List<ProductCategory>();
            // Case-insensitive match on the default category id. It is null when the options lack
            // that id, and then SelectedCategory can end up null.
            var fallback = _categoryOptions.FirstOrDefault(c => string.Equals(c.CategoryId, Product.DefaultCategoryId, StringComparison.OrdinalIgnoreCase));

            if (product != null)
            {
                ProductId = product.ProductId;
                Name = product.Name;
                Kind = product.Kind ?? Product.KindTemplate;
                Unit = product.Unit ?? "延米";
                // Format 0.## drops trailing zeros, so 2.50 shows as 2.5 and 3.0 as 3; a null
                // dimension shows as an empty field.
                DefaultWidth = product.DefaultWidth?.ToString("0.##") ?? string.Empty;
                DefaultHeight = product.DefaultHeight?.ToString("0.##") ?? string.Empty;
                // Written to the field directly, so no change notification is raised for the price
                // during construction.
                _salePriceFen = product.SalePriceFen;
                Remark = product.Remark ?? string.Empty;
                IsActive = product.IsActive;
                ImageFileKey = product.ImageFileKey;
                ImageUrl = product.ImageUrl;
                // Exact, case-sensitive id match here, unlike the case-insensitive fallback
                // lookup.
                SelectedCategory = _categoryOptions.FirstOrDefault(c => c.CategoryId == product.CategoryId) ?? fallback;
            }
            else
            {
                Kind = string.IsNullOrEmpty(defaultKind) ? Product.KindTemplate : defaultKind;
                Unit = "延米";
                IsActive = true;
                // The given default category is used only if it has an id and appears among the
                // filtered options; otherwise the fallback applies.
                var initCategory = defaultCategory != null && !string.IsNullOrEmpty(defaultCategory.CategoryId)
                    ? _categoryOptions.FirstOrDefault(c => c.CategoryId == defaultCategory.CategoryId)
                    : null;
                SelectedCategory = initCategory ?? fallback;
            }

            // Commands are created after the properties above are set, so ClearImageCommand is
            // still null while ImageFileKey and ImageUrl are assigned; RefreshImageProperties uses
            // ?. for that case.
            SaveCommand = new DelegateCommand(OnSave);
            CancelCommand = new DelegateCommand(OnCancel);
            SetKindCommand = new DelegateCommand<string>(k => Kind = k);
            PickImageCommand = new DelegateCommand(OnPickImage);
            ClearImageCommand = new DelegateCommand(OnClearImage, () => HasImage);
            DropImageCommand = new DelegateCommand<string>(OnDropImage);
        }

        public bool IsNew => _isNew;
        /// <summary>
        /// Title depends on Kind, which is why the Kind setter raises a change for it.
        /// </summary>
        public string Title => IsNew ? (IsReady ? "新建平面材料成品" : "新建材料") : "编辑材料";
        public string ProductId { get => _productId; set => SetProperty(ref _productId, value); }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public string Kind
        {
            get => _kind;
            set
            {
                // SetProperty returns false when the value is unchanged, so the dependent
                // properties are raised only on a real change.
                if (!SetProperty(ref _kind, value)) return;
                RaisePropertyChanged(nameof(IsTemplate));
                RaisePropertyChanged(nameof(IsReady));
                RaisePropertyChanged(nameof(Title));
            }
        }
        public bool IsTemplate => Kind == Product.KindTemplate;
        public bool IsReady => Kind == Product.KindReady;
        public string Unit { get => _unit; set => SetProperty(ref _unit, value); }
        public string DefaultWidth { get => _defaultWidth; set => SetProperty(ref _defaultWidth, value); }
        public string DefaultHeight { get => _defaultHeight; set => SetProperty(ref _defaultHeight, value); }
        public string SalePriceYuan
        {
            // For example, 12345 fen shows as 123.45 and 1200 fen shows as 12.
            get => ((decimal)_salePriceFen / 100m).ToString("0.##");
            set
            {
                // Text that does not parse is ignored and the price stays as it was. The cast
                // truncates toward zero: 12.345 becomes 1234.5 and then 1234 fen.
                if (decimal.TryParse(value, out decimal dec)) SetSalePriceFen((long)(dec * 100m));
            }
        }
        internal long GetSalePriceFen()
        {
            return _salePriceFen;
        }
        internal void SetSalePriceFen(long value)
        {
            SetProperty(ref _salePriceFen, value, "SalePriceFen");
        }
        public string Remark { get => _remark; set => SetProperty(ref _remark, value); }
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
        public ProductCategory SelectedCategory { get => _selectedCategory; set => SetProperty(ref _selectedCategory, value); }
        public List<ProductCategory> CategoryOptions => _categoryOptions;
        public string ImageFileKey
        {
            get => _imageFileKey;
            set
            {
                if (SetProperty(ref _imageFileKey, value))
                    RefreshImageProperties();
            }
        }
        public string ImageUrl
        {
            get => _imageUrl;
            set
            {
                if (SetProperty(ref _imageUrl, value))
                    RefreshImageProperties();
            }
        }
        /// <summary>
        /// True when any one of the three image sources is set.
        /// </summary>
        public bool HasImage => !string.IsNullOrEmpty(_imageUrl) || !string.IsNullOrEmpty(_imageFileKey) || !string.IsNullOrEmpty(_localImagePath);
        public string LocalImagePath
        {
            get => _localImagePath;
            set
            {
                if (SetProperty(ref _localImagePath, value))
                    RefreshImageProperties();
            }
        }
        /// <summary>
        /// Prefers the remote URL over the local path. A file key alone gives null, so HasImage can
        /// be true while ImageSource is null.
        /// </summary>
        public string ImageSource => string.IsNullOrEmpty(_imageUrl) ? (string.IsNullOrEmpty(_localImagePath) ? null : _localImagePath) : _imageUrl;
        private void RefreshImageProperties()
        {
            RaisePropertyChanged(nameof(HasImage));
            RaisePropertyChanged(nameof(ImageSource));
            // Re-evaluates the clear command's can-execute predicate, which reads HasImage.
            ClearImageCommand?.RaiseCanExecuteChanged();
        }

        public void SetLocalImagePath(string path)
        {
            // Assigns the field directly and raises notifications by hand, so the refresh runs
            // even when the path equals the previous one.
            _localImagePath = path;
            RaisePropertyChanged(nameof(LocalImagePath));
            RefreshImageProperties();
        }

        private void OnPickImage()
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择产品图片",
                Filter = "图片 (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png|所有文件 (*.*)|*.*"
            };
            if (dialog.ShowDialog() != true) return;
            // A rejected pick gets a warning box, while a rejected drop in OnDropImage is ignored
            // silently.
            if (!SupportedFileFilter.IsSupportedFile(dialog.FileName))
            {
                MessageBox.Show("文件不是有效图片，或大小超过10MB限制", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ImportImageFile(dialog.FileName);
        }

        private void OnDropImage(string path)
        {
            if (!SupportedFileFilter.IsSupportedFile(path)) return;
            ImportImageFile(path);
        }

        private void ImportImageFile(string path)
        {
            // Clears the URL and key first, so ImageSource falls through to the new local path and
            // BuildProduct carries no old key.
            ImageUrl = null;
            ImageFileKey = null;
            SetLocalImagePath(path);
        }

        private void OnClearImage()
        {
            ImageUrl = null;
            ImageFileKey = null;
            // Set directly, so no LocalImagePath notification is raised; a single refresh covers
            // HasImage, ImageSource and the command.
            _localImagePath = null;
            RefreshImageProperties();
        }

        public DelegateCommand SaveCommand { get; }
        public DelegateCommand CancelCommand { get; }
        public DelegateCommand<string> SetKindCommand { get; }
        public DelegateCommand PickImageCommand { get; }
        public DelegateCommand ClearImageCommand { get; }
        public DelegateCommand<string> DropImageCommand { get; }

        /// <summary>
        /// Creates a fresh Product from the current state. Name and Remark are trimmed, and width
        /// or height text that does not parse becomes null. Only ImageFileKey is copied; ImageUrl
        /// and LocalImagePath are not.
        /// </summary>
        public Product BuildProduct()
        {
            var p = new Product
            {
                ProductId = ProductId,
                Name = Name?.Trim(),
                Kind = Kind,
                Unit = Unit ?? "延米",
                DefaultWidth = double.TryParse(DefaultWidth, out double w) ? w : (double?)null,
                DefaultHeight = double.TryParse(DefaultHeight, out double h) ? h : (double?)null,
                SalePriceFen = _salePriceFen,
                Remark = Remark?.Trim(),
                IsActive = IsActive,
                CategoryId = SelectedCategory?.CategoryId,
                ImageFileKey = ImageFileKey
            };
            return p;
        }

        private void OnSave()
        {
            // A blank or whitespace-only name leaves the dialog open and shows no message.
            if (string.IsNullOrWhiteSpace(Name)) return;
            // Closes the dialog host registered as RootDialog with the Save result.
            DialogHostSafe.Close("RootDialog", DialogResults.Save);
        }

        private void OnCancel()
        {
            // Cancel closes with a null result, while save closes with DialogResults.Save.
            DialogHostSafe.Close("RootDialog", null);
        }
    }
}
