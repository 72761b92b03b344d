/*
 * A WPF window for building a new order: the customer and contact, order lines from products,
 * designs or dropped images, and new ready products. Most state lives in `NewOrderViewModel`,
 * which is the DataContext, and the window mostly hands calls through to it. Saving runs in a
 * fixed order: check the customer, optionally confirm, lock the window, upload local line images,
 * then let the view model save. A successful save keeps the returned order and closes the window
 * with a true result. While the image import dialog is open, drag-and-drop on `MainDialogHost` is
 * routed to that dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using BrareRia.SelroNex.ViewModels;
using BrareRia.Common;
using MaterialDesignThemes.Wpf;
using SilverUtil.Logging;

namespace Dialogs
{
    internal sealed partial class NewOrderDialog : SelroNexDialogBase
    {
        /// <summary>
        /// Holds the lines, customer, catalogs and save logic; it is both the data source for the
        /// bindings and the target of most calls here.
        /// </summary>
        private readonly NewOrderViewModel _viewModel;
        private readonly ISelroNexService _selroNexService;
        private readonly ISelroNexFileUploadService _fileUploadService;
        /// <summary>
        /// True only for the duration of a save; `OnClosing` refuses to close the window while it
        /// is set.
        /// </summary>
        private bool _isSaving;
        /// <summary>
        /// The progress content this window put into the host, kept so that `CloseUploadProgress`
        /// closes the host only while that same content is still shown.
        /// </summary>
        private SelroNexUploadProgressContent _uploadProgressContent;
        /// <summary>
        /// Set only after a successful save, so `GetCurrentOrder` returns null until then.
        /// </summary>
        private OrderModel _currentOrder;
        /// <summary>
        /// Non-null only while the image import dialog is open; it blocks a second import and is
        /// the target of the drag-and-drop handlers.
        /// </summary>
        private ImageDropDialog _imageDropDialog;

        internal NewOrderDialog(ISelroNexService service)
        {
            this._selroNexService = service;
            // This is null when `Services` is null; every upload path below checks for that and
            // skips uploading.
            this._fileUploadService = LordaFen.AttachBridge.Services?.Upload;
            this._viewModel = new NewOrderViewModel(service, this._fileUploadService);
            // Grid columns are re-applied whenever the view model raises the property checked in
            // `OnViewModelPropertyChanged`.
            this._viewModel.PropertyChanged += this.OnViewModelPropertyChanged;
            this.InitializeComponent();
            this.DataContext = this._viewModel;
            // Catalogs are loaded once the window has loaded, not in the constructor.
            this.Loaded += this.OnDialogLoaded;
            this.ReadyProductList.ProductPicked += this.AddProductLine;
        }

        private void OnAddReadyProductClick(object sender, RoutedEventArgs e) => this.AddReadyProduct();

        private void OnManageProductsClick(object sender, RoutedEventArgs e) => this.ManageProducts();

        // The lines grid scrolls with the dialog: the wheel is handed on to the parent element.
        private void OnLinesGridPreviewMouseWheel(object sender, MouseWheelEventArgs e) => OrderDetailDialog.ForwardMouseWheel(sender as DependencyObject, e);

        /// <summary>
        /// Returns the order saved by `OnSaveClick`, or null if nothing was saved.
        /// </summary>
        internal OrderModel GetCurrentOrder()
        {
            return this._currentOrder;
        }

        private void SetCurrentOrder(OrderModel order)
        {
            this._currentOrder = order;
        }

        internal void LoadOrder(OrderModel order)
        {
            this._viewModel.LoadOrder(order);
        }

        internal void LoadDesignLines(IEnumerable<DesignSubmitLine> lines)
        {
            this._viewModel.ReplaceLinesFromDesign(lines);
        }

        internal void SetCustomer(Customer customer)
        {
            // A null customer leaves the current selection as it is.
            if (customer != null)
            {
                this._viewModel.SelectedCustomer = customer;
            }
        }

        internal void SetCustomerContact(string phone, string name)
        {
            // Null values are stored as empty strings so the bound fields never hold null.
            this._viewModel.CustomerPhone = (phone ?? string.Empty);
            this._viewModel.CustomerName = (name ?? string.Empty);
        }

        private async void OnShowCloseDialogClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from showing the close dialog is swallowed, so this click handler
                // never raises.
                await DialogHost.Show(new CloseDialogView(), ResourceStrings.fqv(-1226114202));
            }
            catch
            {
            }
        }

        internal void ApplyMarkGuids(List<string> guids)
        {
            for (int i = 0; i < this._viewModel.Lines.Count && i < guids.Count; i++)
            {
                this._viewModel.Lines[i].MarkGuid = guids[i];
            }
        }

        internal void ApplyMarkGuidsFromEnd(List<string> guids)
        {
            if (guids == null)
            {
                return;
            }
            int i = this._viewModel.Lines.Count - guids.Count;
            for (int j = 0; j < guids.Count; j++)
            {
                int num = i + j;
                if (num >= 0 && num < this._viewModel.Lines.Count)
                {
                    this._viewModel.Lines[num].MarkGuid = guids[j];
                }
            }
        }

        internal void AddDesignLines(IEnumerable<DesignSubmitLine> lines)
        {
            this._viewModel.AppendLinesFromDesign(lines);
        }

        internal void LoadLines(List<string> blueprintHashes, List<string> productReadyIds)
        {
            this._viewModel.AssignMarkGuids(blueprintHashes, productReadyIds);
        }

        /// <summary>
        /// Opens the ready-product editor in the host (null creates a new product). It returns true
        /// only when the editor returns the accepting result and the view model then creates the
        /// product.
        /// </summary>
        private async Task<bool> EditReadyProductAsync(Product product)
        {
            // A store name exists only for `FailoverSelroNexService`. Otherwise it is empty and the
            // image upload below is skipped.
            string storeName = (this._selroNexService as FailoverSelroNexService)?.GetPrimaryStoreName() ?? string.Empty;
            ReadyEditViewModel editViewModel = new ReadyEditViewModel(product, null, this._viewModel.CategoryOptions, this._selroNexService, this._fileUploadService, storeName);
            editViewModel.DialogHostIdentifier = ResourceStrings.fqv(-1226114202);

            string result = await DialogHost.Show(new DelegateHostView { DataContext = editViewModel }, ResourceStrings.fqv(-1226114202)) as string;
            // Any other result, including a null from closing the host, counts as a cancel and
            // nothing is created.
            if (result == null || result != ResourceStrings.fqv(-1226135258))
            {
                return false;
            }

            Product readyProduct = editViewModel.ToProduct();
            string localImagePath = editViewModel.LocalImagePath;
            // The image is uploaded only when a local path, an upload service and a store name all
            // exist; otherwise the product is created with whatever `ToProduct` set.
            if (!string.IsNullOrEmpty(localImagePath))
            {
                ISelroNexFileUploadService uploadService = this._fileUploadService;
                if (uploadService != null && !string.IsNullOrEmpty(storeName))
                {
                    try
                    {
                        SelroNexFileUploadResult uploadResult = await uploadService.UploadFileAsync(localImagePath, storeName, null);
                        // An empty key leaves the image key from `ToProduct` unchanged.
                        if (uploadResult != null && !string.IsNullOrEmpty(uploadResult.FileKey))
                        {
                            readyProduct.ImageFileKey = uploadResult.FileKey;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An upload failure shows an error and returns false before the product is
                        // created.
                        MessageBox.Show(ResourceStrings.fqv(-1226113538) + ex.Message, ResourceStrings.fqv(-1226134860), MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
            }
            return await this._viewModel.CreateReadyProductAsync(readyProduct);
        }

        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // A customer is required. Without one the save stops before anything is locked or
            // uploaded.
            if (!this._viewModel.IsCustomerSelected)
            {
                MessageBox.Show(ResourceStrings.fqv(-1226113707), ResourceStrings.fqv(-1226175372), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (this._viewModel.ShouldConfirmQuotationSave)
            {
                // Disabling Save while the confirmation is open stops a second click from starting
                // a parallel save.
                this.SaveButton.IsEnabled = false;
                try
                {
                    SelroNexConfirmContent confirmContent = new SelroNexConfirmContent
                    {
                        Title = ResourceStrings.fqv(-1226113670),
                        Message = ResourceStrings.fqv(-1226113687),
                        PrimaryText = ResourceStrings.fqv(-1226113670),
                        SecondaryText = ResourceStrings.fqv(-1226113290),
                        DialogHostIdentifier = ResourceStrings.fqv(-1226114202)
                    };
                    object answer = await DialogHost.Show(confirmContent, ResourceStrings.fqv(-1226114202));
                    // Only the one expected answer continues. Any other answer, or the window
                    // closing during the wait, ends the save.
                    if (!base.IsLoaded || !object.Equals(answer, ResourceStrings.fqv(-1226114770)))
                    {
                        return;
                    }
                }
                finally
                {
                    // The button is re-enabled only if the window still exists; on the continuing
                    // path it is disabled again right after.
                    if (base.IsLoaded)
                    {
                        this.SaveButton.IsEnabled = true;
                    }
                }
            }

            this.SaveButton.IsEnabled = false;
            this.CancelButton.IsEnabled = false;
            // Together with `_isSaving` this keeps the user from closing the window mid-save: the
            // title bar cannot close it and `OnClosing` cancels any other close.
            this.TitleBar.CanClose = false;
            this._isSaving = true;
            bool saved = false;
            try
            {
                try
                {
                    ProgressViewModel progress = null;
                    string storeName = (this._selroNexService as FailoverSelroNexService)?.GetPrimaryStoreName() ?? string.Empty;
                    // A progress view is shown only under the same conditions
                    // `UploadLineImagesAsync` uploads under, and only if something is pending;
                    // otherwise progress stays null and both calls below run without it.
                    if (this._fileUploadService != null && !string.IsNullOrEmpty(storeName))
                    {
                        int pendingCount = this._viewModel.CountPendingUploads();
                        if (pendingCount > 0)
                        {
                            progress = new ProgressViewModel();
                            progress.SetTotalFiles(pendingCount);
                            this.ShowUploadProgress(progress);
                        }
                    }

                    // Images go up first so that each uploaded line's `ImagePath` holds the
                    // returned file key before the order is saved.
                    await this.UploadLineImagesAsync(progress);
                    OrderModel savedOrder = await this._viewModel.SaveOrderAsync(progress);
                    // A null result means the order was not saved. No message is shown here and
                    // the window stays open.
                    if (savedOrder != null)
                    {
                        this.SetCurrentOrder(savedOrder);
                        // The progress content is removed before the warning box so the two are
                        // not shown together.
                        this.CloseUploadProgress();
                        if (this._viewModel.PendingOriginalFailures > 0)
                        {
                            MessageBox.Show(string.Format(ResourceStrings.fqv(-1226113305), this._viewModel.PendingOriginalFailures), ResourceStrings.fqv(-1226175372), MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        saved = true;
                    }
                }
                catch (Exception ex)
                {
                    this.CloseUploadProgress();
                    if (ErrorNotifier.TryShowError(ex, ResourceStrings.fqv(-1226113454), ResourceStrings.fqv(-1226114202)))
                    {
                        // `TryShowError` returning true means the error was already shown, so the
                        // fallback box is skipped; the finally block still runs.
                        return;
                    }
                    MessageBox.Show(ResourceStrings.fqv(-1226134824) + ex.Message, ResourceStrings.fqv(-1226134860), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                // Safe to call again after the earlier close calls, because `CloseUploadProgress`
                // clears its field first.
                this.CloseUploadProgress();
                this._isSaving = false;
                this.SaveButton.IsEnabled = true;
                this.CancelButton.IsEnabled = true;
                this.TitleBar.CanClose = true;
            }

            // Closing comes after the finally block on purpose: `_isSaving` is false by then, so
            // `OnClosing` does not cancel this close.
            if (saved && base.IsLoaded)
            {
                try
                {
                    // Setting `DialogResult` throws if the window was not shown with `ShowDialog`.
                    // The catch logs this and falls back to a plain `Close`.
                    base.DialogResult = true;
                    base.Close();
                }
                catch (Exception ex)
                {
                    LocalLogger.Warn(ResourceStrings.fqv(-1226161115), ResourceStrings.fqv(-1226113469) + ex.Message, string.Empty, 0);
                    try
                    {
                        base.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Uploads every line whose `ImagePath` is an existing local file and replaces the path
        /// with the returned file key. Nothing happens without an upload service or a store name.
        /// The first failing line aborts the loop, and the exception is rethrown with the line's
        /// product type in its message.
        /// </summary>
        private async Task UploadLineImagesAsync(ProgressViewModel progress)
        {
            ISelroNexFileUploadService uploadService = this._fileUploadService;
            if (uploadService == null)
            {
                return;
            }
            string storeName = (this._selroNexService as FailoverSelroNexService)?.GetPrimaryStoreName() ?? string.Empty;
            if (string.IsNullOrEmpty(storeName))
            {
                return;
            }

            // The status text is set when the first real file is found and cleared in the outer
            // finally only if it was set.
            bool statusShown = false;
            try
            {
                foreach (OrderLineModel line in this._viewModel.Lines)
                {
                    if (!AttachmentUploader.IsExistingFilePath(line.ImagePath))
                    {
                        continue;
                    }
                    if (!statusShown)
                    {
                        this._viewModel.UploadStatusText = ResourceStrings.fqv(-1226113563);
                        statusShown = true;
                        progress?.SetTitle(ResourceStrings.fqv(-1226113774));
                    }

                    string resizedPath = null;
                    try
                    {
                        try
                        {
                            // When the resize returns null, the original file is uploaded, and the
                            // progress size is taken from whichever file is uploaded.
                            resizedPath = ImageResizer.ResizeImage(line.ImagePath, 1024);
                            string uploadPath = resizedPath ?? line.ImagePath;
                            // Without a progress view the id stays 0 and no reporter is created,
                            // so the upload runs without progress callbacks.
                            int uploadId = progress == null ? 0 : progress.BeginFile(Path.GetFileName(line.ImagePath), AttachmentUploader.GetFileSize(uploadPath));
                            Progress<int> reporter = progress == null ? null : new Progress<int>(percent => progress.UpdateFilePercent(uploadId, percent));
                            SelroNexFileUploadResult result = await uploadService.UploadFileAsync(uploadPath, storeName, reporter);
                            line.ImagePath = result.FileKey;
                        }
                        catch (Exception ex)
                        {
                            CodedException coded = ex as CodedException;
                            if (coded != null)
                            {
                                // A `CodedException` is rethrown as a `CodedException` with the
                                // same code, so the caller's error handling still sees it.
                                throw new CodedException(coded.GetCode(), ResourceStrings.fqv(-1226113733) + line.ProductType + ResourceStrings.fqv(-1226113746) + ex.Message, ex);
                            }
                            throw new Exception(ResourceStrings.fqv(-1226113733) + line.ProductType + ResourceStrings.fqv(-1226113746) + ex.Message, ex);
                        }
                    }
                    finally
                    {
                        // Each attempted file is marked complete, whether it failed or not. The
                        // temporary resized copy is deleted, and errors while deleting are
                        // ignored.
                        progress?.CompleteFile();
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
            }
            finally
            {
                if (statusShown)
                {
                    this._viewModel.UploadStatusText = null;
                }
            }
        }

        private void ShowUploadProgress(ProgressViewModel progress)
        {
            this._uploadProgressContent = new SelroNexUploadProgressContent
            {
                DataContext = progress
            };
            // The show call is not awaited, so the save continues while the progress content stays
            // open in the host.
            DialogHost.Show(this._uploadProgressContent, ResourceStrings.fqv(-1226114202));
        }

        private void CloseUploadProgress()
        {
            SelroNexUploadProgressContent selroNexUploadProgressContent = this._uploadProgressContent;
            // The field is cleared before any checks, so later calls do nothing.
            this._uploadProgressContent = null;
            if (selroNexUploadProgressContent == null || !base.IsLoaded)
            {
                return;
            }
            DialogSession dialogSession = DialogHost.GetDialogSession(ResourceStrings.fqv(-1226114202));
            // The host is closed only if it has no session or is still showing this progress
            // content, so a dialog opened in its place stays open.
            if (dialogSession == null || dialogSession.Content == selroNexUploadProgressContent)
            {
                DialogHostSafe.Close(ResourceStrings.fqv(-1226114202), null);
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // While saving, Cancel is disabled and `OnClosing` would reject this close anyway.
            base.DialogResult = new bool?(false);
            base.Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (this._isSaving)
            {
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Walks up the visual tree starting at the parent, so the element itself never matches. It
        /// returns null if no ancestor has type `T`.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(element);
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }

        private async void OnImportImagesClick(object sender, RoutedEventArgs e)
        {
            // Only one import dialog at a time; a second click while it is open does nothing.
            if (this._imageDropDialog != null)
            {
                return;
            }
            // The dialog offers the regular product options plus the ready products, along with
            // the material options and the current store id.
            ImageDropDialog dialog = new ImageDropDialog(this._viewModel.ProductOptions.Concat(this._viewModel.ReadyProducts).ToList(), this._viewModel.MaterialOptions, this._viewModel.GetCurrentStoreId());
            this._imageDropDialog = dialog;
            // Drop handlers are attached only while the import dialog is open and are removed in
            // the finally block, however the dialog ends.
            this.AttachDropHandlers();
            try
            {
                OrderSelectionState selection = await DialogHost.Show(dialog, ResourceStrings.fqv(-1226114202)) as OrderSelectionState;
                // A null selection means the dialog was closed without a result.
                if (selection == null)
                {
                    return;
                }
                if (selection.GetSelectedLines() != null && selection.GetSelectedLines().Count > 0)
                {
                    // Selected ids are passed on only when the selection includes locked entries;
                    // otherwise null is passed.
                    this._viewModel.AddLines(selection.GetSelectedLines(), selection.GetIncludeLocked() ? selection.GetSelectedIds() : null);
                }
            }
            finally
            {
                this.DetachDropHandlers();
                this._imageDropDialog = null;
            }
        }

        private void AttachDropHandlers()
        {
            // Preview events tunnel down from the host, so drops over the hosted import dialog
            // reach these handlers first.
            this.MainDialogHost.AllowDrop = true;
            this.MainDialogHost.PreviewDragOver += this.OnDialogHostPreviewDragOver;
            this.MainDialogHost.PreviewDragLeave += this.OnDialogHostPreviewDragLeave;
            this.MainDialogHost.PreviewDrop += this.OnDialogHostPreviewDrop;
        }

        private void DetachDropHandlers()
        {
            this.MainDialogHost.PreviewDragOver -= this.OnDialogHostPreviewDragOver;
            this.MainDialogHost.PreviewDragLeave -= this.OnDialogHostPreviewDragLeave;
            this.MainDialogHost.PreviewDrop -= this.OnDialogHostPreviewDrop;
            this.MainDialogHost.AllowDrop = false;
        }

        private void OnDialogHostPreviewDragOver(object sender, DragEventArgs e)
        {
            ImageDropDialog dialog = this._imageDropDialog;
            if (dialog == null)
            {
                return;
            }
            // A drag without files shows the no-drop cursor and is marked handled.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
            // Tells the import dialog to show its drag-over state; a drag leave or a drop turns it
            // off again.
            dialog.SetDragOver(true);
        }

        private void OnDialogHostPreviewDragLeave(object sender, DragEventArgs e)
        {
            this._imageDropDialog?.SetDragOver(false);
        }

        private async void OnDialogHostPreviewDrop(object sender, DragEventArgs e)
        {
            ImageDropDialog dialog = this._imageDropDialog;
            if (dialog == null)
            {
                return;
            }
            // The drop is marked handled before the null and empty checks, so an empty drop goes
            // no further either.
            e.Handled = true;
            dialog.SetDragOver(false);
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0)
            {
                return;
            }
            await dialog.AddFilesAsync(files);
        }

        private void OnOpenPickerClick(object sender, RoutedEventArgs e)
        {
            // The picker list is refreshed from the view model each time it opens, so it reflects
            // catalog reloads.
            this.ReadyProductList.Products = this._viewModel.ReadyProducts;
            this.ReadyProductList.Open(sender as UIElement);
        }

        private bool CanPerform(string permission)
        {
            // An empty or null permission counts as allowed; otherwise the view model decides.
            return string.IsNullOrEmpty(permission) || this._viewModel.CanPerform(permission);
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ResourceStrings.fqv(-1226157299))
            {
                // Re-applies the grid's columns when the view model reports a change to this one
                // property.
                this.LinesGrid.ApplyColumns();
            }
        }

        private async void OnDialogLoaded(object sender, RoutedEventArgs e)
        {
            await this._viewModel.LoadCatalogsAsync();
        }

        private void AddProductLine(Product product)
        {
            this._viewModel.AddProductLine(product);
        }

        private async void AddReadyProduct()
        {
            // The picker list is refreshed only when a product was actually created.
            if (await this.EditReadyProductAsync(null))
            {
                this.ReadyProductList.Products = this._viewModel.ReadyProducts;
            }
        }

        private async void ManageProducts()
        {
            // `ShowDialog` blocks until the management window closes; after that, catalogs are
            // reloaded and the picker gets the new ready products.
            new ProductManageDialog(this._selroNexService, ResourceStrings.fqv(-1226149212))
            {
                Owner = this
            }.ShowDialog();
            await this._viewModel.LoadCatalogsAsync();
            this.ReadyProductList.Products = this._viewModel.ReadyProducts;
        }
    }
}
