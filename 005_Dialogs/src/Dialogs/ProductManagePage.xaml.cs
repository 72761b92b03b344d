/*
 * Code-behind for a WPF product-management dialog. On load it fills the category list and, if a
 * product code was supplied, opens that product's editor. Add, edit, row-click and double-click
 * handlers all go through SaveProductByKindAsync, which picks the ready-product editor or the
 * general editor by product kind. Each editor runs as a DialogHost dialog on "RootDialog"; on Save
 * it builds a product, may upload a resized image to the primary store, and then saves through the
 * view model. The _isActionExecuting flag stops a second editor from opening while one is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using BrareRia.SelroNex.ViewModels;
using MaterialDesignThemes.Wpf;

namespace Dialogs
{
    internal sealed partial class ProductManageDialog : SelroNexDialogBase
    {
        private readonly ProductManageViewModel _viewModel;
        private readonly ISelroNexService _selroNexService;
        private readonly ISelroNexFileUploadService _fileUploadService;
        /// <summary>
        /// Set by both Show*Async methods before their first await and cleared in finally, so a
        /// repeated click returns early and an exception cannot leave the flag stuck.
        /// </summary>
        private bool _isActionExecuting;
        /// <summary>
        /// Holds the product code to open after load; GetLocalImagePath and SetLocalImagePath read
        /// and write this same field.
        /// </summary>
        private string _initialProductId;

        internal ProductManageDialog(ISelroNexService service, string initialProductId)
        {
            _selroNexService = service;
            // Null when the bridge or its Services is null; UploadProductImageAsync then skips
            // uploading and reports success.
            _fileUploadService = LordaFen.AttachBridge.Services?.Upload;
            _initialProductId = initialProductId;
            _viewModel = new ProductManageViewModel(service);
            InitializeComponent();
            DataContext = _viewModel;
            Loaded += OnLoaded;
        }

        internal ProductManageViewModel GetViewModel() => _viewModel;
        internal string GetLocalImagePath() => _initialProductId;
        internal void SetLocalImagePath(string value) => _initialProductId = value;

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Categories load first because both editor view models are built from the category
            // list and the selected category.
            await _viewModel.LoadCategoriesAsync();
            if (string.IsNullOrEmpty(_initialProductId))
            {
                return;
            }

            await SelectProductByCodeAsync(_initialProductId);
        }

        private async Task SelectProductByCodeAsync(string productCode)
        {
            try
            {
                List<Product> products = await _selroNexService.GetProductsAsync();
                // The Id match ignores case, so "ab12" matches "AB12". A null list or no match
                // returns without opening anything.
                Product product = products?.FirstOrDefault(p => string.Equals(p.Id, productCode, StringComparison.OrdinalIgnoreCase));
                if (product == null)
                {
                    return;
                }

                // Any kind other than KindReady maps to KindTemplate. The general editor later
                // receives SelectedKind.
                _viewModel.SelectedKind = product.Kind == Product.KindReady
                    ? Product.KindReady
                    : Product.KindTemplate;
                await SaveProductByKindAsync(product);
            }
            catch (Exception ex)
            {
                _viewModel.GetStatusCallback().Invoke(UiText.EditProductFailed + ex.Message, "提示");
            }
        }

        private void OnAddProductClick(object sender, RoutedEventArgs e)
        {
            // The task is not awaited; SaveProductByKindAsync catches its own exceptions and
            // reports them through the status callback. A null product opens the general editor to
            // create a new product.
            SaveProductByKindAsync(null);
        }

        private void OnEditProductClick(object sender, RoutedEventArgs e)
        {
            var product = (sender as FrameworkElement)?.Tag as Product;
            if (product != null)
            {
                SaveProductByKindAsync(product);
            }
        }

        private void OnActiveToggled(object sender, RoutedEventArgs e)
        {
            var product = (sender as FrameworkElement)?.DataContext as Product;
            if (product == null)
            {
                return;
            }

            // Not awaited. A null IsChecked counts as inactive.
            _viewModel.SetProductActiveAsync(product, (sender as ToggleButton)?.IsChecked == true);
        }

        private void OnProductGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Ignores double clicks that do not land inside a row, such as clicks on headers or
            // empty grid space.
            if (!(ItemsControl.ContainerFromElement((DataGrid)sender, e.OriginalSource as DependencyObject) is DataGridRow))
                return;
            var element = e.OriginalSource as DependencyObject;
            // Walks up from the clicked element toward its row. If it meets a button on the way,
            // the click belongs to that button and no editor opens.
            while (element != null && !(element is DataGridRow))
            {
                if (element is ButtonBase)
                    return;
                element = VisualTreeHelper.GetParent(element);
            }
            if (_viewModel.SelectedProduct != null)
                SaveProductByKindAsync(_viewModel.SelectedProduct);
        }

        private void OnProductRowClick(object sender, RoutedEventArgs e)
        {
            var product = (sender as FrameworkElement)?.DataContext as Product;
            if (product != null)
            {
                SaveProductByKindAsync(product);
            }
        }

        private async Task SaveProductByKindAsync(Product product)
        {
            try
            {
                // New products (null) always use the general editor; only existing ready products
                // get the ready editor.
                if (product != null && product.Kind == Product.KindReady)
                {
                    await ShowReadyEditDialogAsync(product);
                }
                else
                {
                    await ShowProductEditDialogAsync(product);
                }
            }
            catch (Exception ex)
            {
                _viewModel.GetStatusCallback().Invoke(UiText.SaveProductFailed + ex.Message, "提示");
            }
        }

        private async Task<bool> UploadProductImageAsync(string sourcePath, Product product)
        {
            // Returns false only when the upload throws. A missing path, upload service or store
            // name counts as success, leaves the product unchanged and lets the save go ahead.
            if (string.IsNullOrEmpty(sourcePath))
            {
                return true;
            }

            string storeName = (_selroNexService as FailoverSelroNexService)?.GetPrimaryStoreName() ?? string.Empty;
            if (_fileUploadService == null || string.IsNullOrEmpty(storeName))
            {
                return true;
            }

            // A null result from the resize makes the upload use the original file.
            string resizedPath = ImageResizer.ResizeImage(sourcePath, 1024);
            try
            {
                SelroNexFileUploadResult result = await _fileUploadService.UploadFileAsync(resizedPath ?? sourcePath, storeName, null);
                // The product's previous ImageFileKey is kept unless the upload returns a
                // non-empty key.
                if (result != null && !string.IsNullOrEmpty(result.FileKey))
                {
                    product.ImageFileKey = result.FileKey;
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(UiText.UploadImageFailed + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // Deletes only the resized copy, whether the upload succeeded or failed. Delete
                // errors are ignored so they cannot hide the upload result.
                if (resizedPath != null)
                {
                    try
                    {
                        File.Delete(resizedPath);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private async Task ShowReadyEditDialogAsync(Product product)
        {
            if (_isActionExecuting)
            {
                return;
            }

            _isActionExecuting = true;
            try
            {
                // Unlike the general editor, the ready editor also receives the upload service and
                // the primary store name.
                var viewModel = new ReadyEditViewModel(product, _viewModel.SelectedCategory, _viewModel.Categories.ToList(), _selroNexService, _fileUploadService, (_selroNexService as FailoverSelroNexService)?.GetPrimaryStoreName() ?? string.Empty);
                viewModel.DialogHostIdentifier = "RootDialog";
                var result = await DialogHost.Show(new DelegateHostView
                {
                    DataContext = viewModel
                }, "RootDialog");

                // Any result other than Save, including null when the dialog is dismissed,
                // discards the edits.
                if (result as string != DialogResults.Save)
                {
                    return;
                }

                var editedProduct = viewModel.ToProduct();
                // A failed upload has already shown its message box, and the save is skipped.
                if (await UploadProductImageAsync(viewModel.LocalImagePath, editedProduct))
                {
                    await _viewModel.SaveProductAsync(editedProduct);
                }
            }
            finally
            {
                _isActionExecuting = false;
            }
        }

        private async Task ShowProductEditDialogAsync(Product product)
        {
            if (_isActionExecuting)
            {
                return;
            }

            _isActionExecuting = true;
            try
            {
                var viewModel = new ProductEditDialogViewModel(product, _viewModel.SelectedCategory, _viewModel.Categories.ToList(), _viewModel.SelectedKind);
                var result = await DialogHost.Show(new DelegateHostControl
                {
                    DataContext = viewModel
                }, "RootDialog");

                if (result as string != DialogResults.Save)
                {
                    return;
                }

                var editedProduct = viewModel.BuildProduct();
                // Only ready products upload an image here; templates are saved directly. A failed
                // upload stops the save.
                if (editedProduct.Kind == Product.KindReady && !await UploadProductImageAsync(viewModel.LocalImagePath, editedProduct))
                {
                    return;
                }

                await _viewModel.SaveProductAsync(editedProduct);
            }
            finally
            {
                _isActionExecuting = false;
            }
        }
    }
}
