/*
 * Backs an add-or-edit dialog for one product. The constructor fills the form from an existing
 * Product, or from defaults when none is given, and picks a category from the active options.
 * Bound properties hold the text fields, a price kept internally as a long in hundredths, and
 * three image sources (server URL, file key, local path). Changes to any image source go through
 * RaiseImageChanged, which refreshes HasImage, ImageSource and the clear command. Picking or
 * dropping a file clears the server image data and previews the local path. ToProduct assembles a
 * Product from the current state, and Save and Cancel close the dialog host named by
 * DialogHostIdentifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using BrareRia;
using System.Windows;


namespace BrareRia.SelroNex.ViewModels
{
    internal sealed class ReadyEditViewModel : BindableBase
    {
        private readonly ISelroNexService _service;
        private readonly ISelroNexFileUploadService _fileService;
        private readonly string _uploadedBy;
        /// <summary>
        /// Price in hundredths of the displayed unit. SalePriceYuan divides or multiplies by 100
        /// when reading or writing it, and ToProduct copies it unchanged.
        /// </summary>
        private long _salePriceFen;
        private readonly bool _isNew;
        private readonly string _title;
        private string _productId;
        private string _name;
        private string _unit = "件";
        private string _defaultWidth;
        private string _defaultHeight;
        private string _remark;
        private bool _isActive = true;
        private ProductCategory _selectedCategory;
        private string _imageFileKey;
        private string _imageUrl;
        private string _localImagePath;
        private readonly DelegateCommand _saveCommand;
        private readonly DelegateCommand _cancelCommand;
        private readonly DelegateCommand _pickImageCommand;
        private readonly DelegateCommand _clearImageCommand;
        private readonly DelegateCommand<string> _dropImageCommand;
        /// <summary>
        /// Default host identifier. Save and Cancel close whichever dialog host matches this value,
        /// so a host with another identifier must set it before either command runs.
        /// </summary>
        private string _dialogHostIdentifier = ResourceStrings.fqv(-1226135241);

        public ReadyEditViewModel(
            Product existing,
            ProductCategory forNewDefaultCategory,
            List<ProductCategory> allCategories,
            ISelroNexService service = null,
            ISelroNexFileUploadService fileService = null,
            string uploadedBy = null)
        {
            this._service         = service;
            this._fileService     = fileService;
            this._uploadedBy      = uploadedBy;
            // IsNew is fixed at construction, and the title text is chosen from it once.
            this._isNew           = existing == null;
            this._title           = this.IsNew ? "新增成品" : "编辑成品";

            // A null list becomes an empty list, and null or inactive entries are dropped, so
            // CategoryOptions is never null. For example, three categories with one inactive yield
            // two options.
            this._categoryOptions = allCategories
                ?.Where(x => x != null && x.IsActive)
                .ToList() ?? new List<ProductCategory>();

            // Null when no active option has this id. SelectedCategory can then end up null, and
            // ToProduct sends a null CategoryId.
            ProductCategory defaultFallback = this.CategoryOptions
                .FirstOrDefault(x => string.Equals(x.CategoryId, "cat-yp", StringComparison.Ordinal));

            if (existing != null)
            {
                this.ProductId    = existing.ProductId;
                this.Name         = existing.Name;
                this.Unit         = existing.Unit ?? "件";
                // G15 keeps fractional sizes without floating-point noise, so a stored 12.6 is
                // shown and saved back as 12.6.
                this.DefaultWidth = existing.DefaultWidth?.ToString("G15") ?? string.Empty;
                this.DefaultHeight= existing.DefaultHeight?.ToString("G15") ?? string.Empty;
                // Set on the field rather than through a property, because SalePriceYuan is only a
                // computed string view of this value.
                this._salePriceFen = existing.SalePriceFen;
                this.Remark       = existing.Remark ?? string.Empty;
                this.IsActive     = existing.IsActive;
                // These image setters call RaiseImageChanged before any command exists, which is
                // why that method uses a null-conditional call on ClearImageCommand.
                this.ImageFileKey = existing.ImageFileKey;

                // ✅ 编辑时优先用 server URL（比本地 key 更可靠）
                this.ImageUrl     = existing.ImageUrl;

                // 从 CategoryOptions 里按 CategoryId 找对应的对象
                this.SelectedCategory = this.CategoryOptions
                    .FirstOrDefault(x => string.Equals(x.CategoryId, existing.CategoryId, StringComparison.Ordinal))
                    ?? defaultFallback;
            }
            else
            {
                this.Unit = "件";
                this.IsActive = true;

                ProductCategory defaultFromParent = null;
                // The parent's category is looked up by id inside the active options. A parent
                // category that is inactive or missing from the list therefore falls back to
                // defaultFallback.
                if (forNewDefaultCategory != null && !string.IsNullOrEmpty(forNewDefaultCategory.CategoryId))
                {
                    defaultFromParent = this.CategoryOptions
                        .FirstOrDefault(x => string.Equals(
                            x.CategoryId,
                            forNewDefaultCategory.CategoryId,
                            StringComparison.Ordinal));
                }

                this.SelectedCategory = defaultFromParent ?? defaultFallback;
            }

            // -------------------- commands --------------------

            this._saveCommand       = new DelegateCommand(this.Save);
            this._cancelCommand     = new DelegateCommand(this.Cancel);
            this._pickImageCommand  = new DelegateCommand(this.PickImage);
            // Clear is enabled only while HasImage is true. RaiseImageChanged re-queries it after
            // every image change.
            this._clearImageCommand = new DelegateCommand(this.ClearImage, () => this.HasImage);
            this._dropImageCommand  = new DelegateCommand<string>(this.DropImage);
        }

        // ---------------- properties ----------------

        public bool          IsNew      => this._isNew;
        public string        Title      => this._title;

        public string ProductId
        {
            get => this._productId;
            set => this.SetProperty(ref this._productId, value);
        }

        public string Name
        {
            get => this._name;
            set => this.SetProperty(ref this._name, value);
        }

        public string Unit
        {
            get => this._unit;
            set => this.SetProperty(ref this._unit, value);
        }

        public string DefaultWidth
        {
            get => this._defaultWidth;
            set => this.SetProperty(ref this._defaultWidth, value);
        }

        public string DefaultHeight
        {
            get => this._defaultHeight;
            set => this.SetProperty(ref this._defaultHeight, value);
        }

        /// <summary>
        /// 售价（元）字符串，与后端 long 分单位互相转换由视图模型内部处理。
        /// </summary>
        public string SalePriceYuan
        {
            // For example, 1250 becomes 12.5 before formatting with the resource format string.
            get => ((decimal)this._salePriceFen / 100m).ToString(ResourceStrings.fqv(-1226138230));
            set
            {
                // decimal.TryParse uses the current culture. Null or unparseable text leaves the
                // stored price as it was.
                if (decimal.TryParse(value, out decimal yuan))
                {
                    // The cast truncates toward zero. For example, "12.345" gives 1234.5, which is
                    // stored as 1234.
                    this._salePriceFen = (long)(yuan * 100);
                }
            }
        }

        public string Remark
        {
            get => this._remark;
            set => this.SetProperty(ref this._remark, value);
        }

        public bool IsActive
        {
            get => this._isActive;
            set => this.SetProperty(ref this._isActive, value);
        }

        public ProductCategory SelectedCategory
        {
            get => this._selectedCategory;
            set => this.SetProperty(ref this._selectedCategory, value);
        }

        /// <summary>
        /// 传入分类中启用的选项，没传则为空列表
        /// </summary>
        private readonly List<ProductCategory> _categoryOptions;

        public List<ProductCategory> CategoryOptions => this._categoryOptions;

        // -------------------- 图片字段（新）--------------------

        /// <summary>服务器文件 key（上传成功后写入，提交时给 server）</summary>
        public string ImageFileKey
        {
            get => this._imageFileKey;
            set
            {
                // SetProperty returns true only when the value actually changed, so the image
                // notifications fire only on real changes.
                if (this.SetProperty(ref this._imageFileKey, value))
                {
                    this.RaiseImageChanged();
                }
            }
        }

        /// <summary>服务器返回的完整可访问 URL（给 UI 显示）</summary>
        public string ImageUrl
        {
            get => this._imageUrl;
            set
            {
                if (this.SetProperty(ref this._imageUrl, value))
                {
                    this.RaiseImageChanged();
                }
            }
        }

        /// <summary>UI 是否有图（任意一种来源）</summary>
        public bool HasImage =>
            !string.IsNullOrEmpty(this.ImageUrl)
            || !string.IsNullOrEmpty(this.ImageFileKey)
            || !string.IsNullOrEmpty(this._localImagePath);

        /// <summary>
        /// 本地正在选择或拖入但还未上传的文件路径，仅供 UI 预览用。
        /// </summary>
        public string LocalImagePath
        {
            get => this._localImagePath;
            set
            {
                if (this.SetProperty(ref this._localImagePath, value))
                {
                    this.RaiseImageChanged();
                }
            }
        }

        /// <summary>
        /// 供 XAML Image.Source 绑定的实际图片路径。
        /// </summary>
        public string ImageSource
        {
            // URL wins over the local path. With only a file key set, HasImage is true but this
            // returns null.
            get
            {
                // 优先显示服务器返回的真实 URL
                if (!string.IsNullOrEmpty(this.ImageUrl))
                {
                    return this.ImageUrl;
                }

                // 否则显示本地缓存路径（上传前预览用）
                if (!string.IsNullOrEmpty(this._localImagePath))
                {
                    return this._localImagePath;
                }

                return null;
            }
        }

        /// <summary>
        /// 图片变化时统一发通知，避免 XAML 看不到新值。
        /// </summary>
        private void RaiseImageChanged()
        {
            // HasImage and ImageSource are computed and have no setters, so the view learns of
            // their new values only through these explicit notifications.
            this.RaisePropertyChanged(nameof(this.HasImage));
            this.RaisePropertyChanged(nameof(this.ImageSource));

            // The null-conditional is needed because the constructor sets image properties before
            // _clearImageCommand is assigned.
            this.ClearImageCommand?.RaiseCanExecuteChanged();
        }

        // -------------------- commands bindings --------------------

        public DelegateCommand SaveCommand         => this._saveCommand;
        public DelegateCommand CancelCommand       => this._cancelCommand;
        public DelegateCommand PickImageCommand    => this._pickImageCommand;
        public DelegateCommand ClearImageCommand   => this._clearImageCommand;
        public DelegateCommand<string> DropImageCommand => this._dropImageCommand;

        /// <summary>
        /// 设置当前选中的图片路径（由文件选择或拖拽调用）。
        /// </summary>
        public void SetLocalImagePath(string filePath)
        {
            // Writes the field directly, so the notifications below fire even when the same path
            // is set again.
            this._localImagePath = filePath;
            this.RaisePropertyChanged(nameof(this.LocalImagePath));

            this.RaiseImageChanged();
        }

        private void PickImage()
        {
            var dlg = new OpenFileDialog
            {
                Title        = "选择成品图片",
                Filter       = "图片文件|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp|所有文件|*.*"
            };

            // ShowDialog returns a nullable bool, so both false and null (dialog dismissed) end
            // here without changes.
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // A file rejected by the filter shows a warning box and leaves the current image
            // untouched.
            if (!SupportedFileFilter.IsSupportedFile(dlg.FileName))
            {
                MessageBox.Show("所选文件不存在，请重新选择。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ApplyNewImage(dlg.FileName);
        }

        private void DropImage(string filePath)
        {
            // Dropped files rejected by the filter are ignored silently, with no message, unlike
            // PickImage.
            if (!SupportedFileFilter.IsSupportedFile(filePath))
            {
                return;
            }

            ApplyNewImage(filePath);
        }

        private void ApplyNewImage(string filePath)
        {
            // 重置可能已上传过的 server URL，确保预览优先显示新选的本地图
            this.ImageUrl       = null;
            // With both server values cleared, ImageSource falls through to the local path set
            // next. ToProduct will then send a null ImageFileKey.
            this.ImageFileKey   = null;

            this.SetLocalImagePath(filePath);
        }

        private void ClearImage()
        {
            this.ImageUrl     = null;
            this.ImageFileKey = null;
            // The field is cleared directly, bypassing its setter. The RaiseImageChanged call
            // below is therefore what refreshes HasImage, ImageSource and the clear command for
            // this last step.
            this._localImagePath = null;
            this.RaiseImageChanged();
        }

        // -------------------- helpers --------------------

        /// <summary>
        /// 把当前表单状态转成一个提交对象（Prism ViewModel 侧只负责组装数据）。
        /// </summary>
        public Product ToProduct()
        {
            // Only ImageFileKey is carried; ImageUrl and the local path stay in the view model.
            // Kind is always "ALBUM". Sizes parse with double.TryParse, so "12.6" gives 12.6 and
            // "" or "abc" gives null. Name and Remark are trimmed, with null staying null.
            var result = new Product
            {
                ProductId = this.ProductId,
                Name = this.Name?.Trim(),
                Kind = "ALBUM",
                Unit = this.Unit ?? "件",
                DefaultWidth  = double.TryParse(this.DefaultWidth,  out var w) ? (double?)w : null,
                DefaultHeight = double.TryParse(this.DefaultHeight, out var h) ? (double?)h : null,
                SalePriceFen  = this._salePriceFen,
                Remark        = this.Remark?.Trim(),
                IsActive      = this.IsActive,
                CategoryId    = this.SelectedCategory?.CategoryId,
                ImageFileKey  = this.ImageFileKey
            };

            return result;
        }

        // -------------------- dialog identifier --------------------

        public string DialogHostIdentifier { get => this._dialogHostIdentifier; set => this._dialogHostIdentifier = value; }

        private void Save()
        {
            // A blank or whitespace-only name returns without closing, so the dialog stays open
            // with no message.
            if (string.IsNullOrWhiteSpace(this.Name))
            {
                return;
            }
            // DialogResults.Save tells the host the form was confirmed, while Cancel closes with null.
            DialogHostSafe.Close(this.DialogHostIdentifier, DialogResults.Save);
        }

        private void Cancel()
        {
            // Closes without validating or reading any form field, so the entered values are
            // simply abandoned by the host.
            DialogHostSafe.Close(this.DialogHostIdentifier, null);
        }
    }
}
