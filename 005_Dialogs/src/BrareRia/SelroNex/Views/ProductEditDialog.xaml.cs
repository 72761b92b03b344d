using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using MaterialDesignThemes.Wpf;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Services;
using BrareRia.SelroNex.ViewModels;
using Dialogs;

namespace BrareRia.SelroNex.Views
{
    /// <summary>
    /// 产品编辑弹窗。Code-behind 只负责事件分发与属性注入：
    /// - 产品 / 原物料下拉选择
    /// - 价格体系面板（DialogHost）及关闭后的价格体系刷新
    /// - Confirm / Cancel
    /// </summary>
    internal sealed partial class ProductEditDialog : SelroNexDialogBase
    {
        private readonly ProductEditViewModel _vm;

        public ProductEditDialog()
        {
            InitializeComponent();

            // The view model must exist before DataContext and the property setters below use it.
            _vm = new ProductEditViewModel();
            // XAML 全局绑定产品数据与计算结果。
            DataContext = ViewModel();

            // These subscriptions come after InitializeComponent because the pickers are created
            // by it.
            productPicker.SelectedProductChanged += ProductPicker_SelectedProductChanged;
            materialPicker.SelectedMaterialChanged += MaterialPicker_SelectedMaterialChanged;
            // Only the price box accepts a decimal point. The other three boxes are whole numbers
            // only.
            AttachNumericInput(initialFocusTextBox, false);
            AttachNumericInput(priceTextBox, true);
            AttachNumericInput(quantityTextBox, false);
            AttachNumericInput(discountTextBox, false);
        }

        internal ProductEditViewModel ViewModel()
        {
            return _vm;
        }

        public bool CanEditPricing
        {
            set => ViewModel().CanEditPricing = value;
        }

        public bool CanViewFinancial
        {
            set => ViewModel().CanViewFinancial = value;
        }

        internal void SetPriceBookOptions(
            IEnumerable<PriceBook> initialPriceBooks,
            bool isOwner,
            bool lockedByExists,
            ISelroNexService service,
            Action onPriceBooksChanged,
            bool canEditPricing)
        {
            ViewModel().ApplyPriceBookSet(
                initialPriceBooks,
                isOwner,
                lockedByExists,
                service,
                onPriceBooksChanged,
                canEditPricing);
        }

        /// <param name="service">主框架请求上下文</param>
        /// <param name="fileUploadService">文件服务</param>
        /// <param name="stkId">上传目标编号</param>
        /// <param name="idRev">上传目标类型</param>
        public void SetServices(
            ISelroNexService service,
            ISelroNexFileUploadService fileUploadService,
            string stkId,
            string idRev)
        {
            ViewModel().SetSelroNexService(service);
            ViewModel().SetFileUploadService(fileUploadService);
            ViewModel().SetUploadTargetId(stkId);
            ViewModel().SetUploadTargetType(idRev);
        }

        /// <summary>
        /// 为文本框挂接数字输入过滤（键入与粘贴）。
        /// </summary>
        private static void AttachNumericInput(TextBox textBox, bool allowDecimal)
        {
            // Key input and paste are filtered separately. PreviewTextInput does not see pasted
            // text.
            textBox.PreviewTextInput += (s, e) =>
            {
                if (!IsPriceInputAllowed(textBox, e.Text, allowDecimal)) e.Handled = true;
            };
            DataObject.AddPastingHandler(textBox, (s, e) =>
            {
                // Only Unicode text is checked. A paste with no Unicode text passes the filter.
                if (e.DataObject.GetData(DataFormats.UnicodeText) is string text &&
                    !IsPriceInputAllowed(textBox, text, allowDecimal))
                    e.CancelCommand();
            });
        }

        /// <summary>
        /// Whether the box's text with <paramref name="input"/> in place of its selection is still
        /// a number: digits, and with <paramref name="allowDecimal"/> one decimal point.
        /// </summary>
        private static bool IsPriceInputAllowed(TextBox textBox, string input, bool allowDecimal)
        {
            string text = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, input ?? string.Empty);
            int points = 0;
            foreach (char c in text)
            {
                if (c == '.' && allowDecimal && ++points == 1)
                {
                    continue;
                }

                if (c < '0' || c > '9')
                {
                    return false;
                }
            }

            return true;
        }

        public void SetPickerOptions(
            IEnumerable<Product> productOptions,
            IEnumerable<Material> materialOptions,
            IEnumerable<string> availableSuppliers)
        {
            // The view model and both pickers get the same sequences. The trigger clicks later
            // reassign the pickers from the view model's options.
            ViewModel().LoadOptions(productOptions, materialOptions, availableSuppliers);
            productPicker.Products = productOptions;
            materialPicker.Materials = materialOptions;
        }

        public void SetAttachments(IEnumerable<OrderAttachment> attachments)
        {
            ViewModel().RefreshLinkChoices(attachments);
        }

        public void SetAttachments(IEnumerable<string> scopedOrder)
        {
            ViewModel().AddLinkedFiles(scopedOrder);
        }

        /// <summary>载入账单行。</summary>
        public void LoadOrderLine(OrderLineModel order)
        {
            // The line is loaded before Title is read, because the title comes from the view
            // model's loaded state.
            ViewModel().LoadLine(order);
            Title = ViewModel().Title;
            titleBar.Title = ViewModel().Title;

            // With a null or empty ProductId, the picker's selection is left unchanged.
            if (!string.IsNullOrEmpty(order.ProductId))
            {
                // 用 ProductId 反查 suggestion，让 Control 与 ViewModel 同步选中态。
                productPicker.SetSelectedProductById(order.ProductId);
            }
        }

        private void ProductPickerTrigger_Click(object sender, RoutedEventArgs e)
        {
            productPicker.Products = ViewModel().ProductOptions;
            productPicker.Open(openProductButton);
        }

        private void ProductPicker_SelectedProductChanged(Product p)
        {
            ViewModel().SelectedProduct = p;
        }

        private void MaterialPicker_SelectedMaterialChanged(Material m)
        {
            ViewModel().SelectMaterial(m);
        }

        private void MaterialPickerTrigger_Click(object sender, RoutedEventArgs e)
        {
            materialPicker.Materials = ViewModel().MaterialOptions;
            materialPicker.Open(openMaterialButton);
        }

        public OrderAttachment GetSelectedAttachment()
        {
            return ViewModel().SelectedAttachment;
        }

        /// <summary>
        /// 读取当前面板数据并生成账单行。
        /// </summary>
        /// <param name="order">原始账单</param>
        public OrderLineModel ResolveOrderLine(OrderLineModel order)
        {
            return ViewModel().BuildLine(order);
        }

        private async void OpenDialogButton_Click(object sender, RoutedEventArgs e)
        {
            // The panel shares this dialog's view model. Cancel returns focus to the first input,
            // and Confirm opens price-book management.
            var panel = new ProductEditDialogPanel { DataContext = ViewModel() };
            panel.AddCancelledHandler(ToggleAttachmentAdd);
            panel.AddConfirmedHandler(RefreshPriceBooks);
            try
            {
                // The identifier must match the DialogHost Identifier in the XAML. Any exception
                // from showing the panel is swallowed.
                await DialogHost.Show(panel, "StopEditConfirmDialogHost");
            }
            catch
            {
            }
        }

        /// <summary>
        /// 打开价格体系管理，关闭后重新读取价格体系。
        /// </summary>
        private async void RefreshPriceBooks()
        {
            // Without a service, neither the management dialog nor the reload runs.
            if (ViewModel().GetSelroNexService() == null) return;
            try
            {
                // ShowDialog blocks until the management dialog closes, so the reload below sees
                // its changes.
                new PriceBookManageDialog(
                    ViewModel().GetSelroNexService(),
                    ViewModel().SelectedProduct?.ProductId,
                    ViewModel().SelectedMaterial?.MaterialId) { Owner = this }.ShowDialog();
                // All three filter arguments are null. A null result skips the merge, but
                // PriceBooksChanged is still raised.
                var productMat = await ViewModel().GetSelroNexService().GetPriceBooksAsync(null, null, null);
                if (productMat != null) ViewModel().UpdatePriceBooksSnapshot(productMat);
                ViewModel().PriceBooksChanged?.Invoke();
            }
            catch (Exception ex)
            {
                MessageBox.Show("刷新价格体系失败：" + ex.Message, "提示",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyReference_Click(object sender, RoutedEventArgs e)
        {
            ViewModel().ApplyReferenceIfShown();
        }

        private void ToggleAttachmentAdd()
        {
            // 延后到 Dispatcher 队列执行，等界面完成布局后再 Focus()/SelectAll()。
            Dispatcher.BeginInvoke(new Action(FlipToAddPanel), new object[0]);
        }

        private void FlipToAddPanel()
        {
            initialFocusTextBox.Focus();
            initialFocusTextBox.SelectAll();
        }

        // ──────────────────────── Confirm / Cancel ────────────────────────

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // The dialog stays open when TryConfirm returns false.
            if (ViewModel().TryConfirm())
            {
                DialogResult = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is set before Close so the caller sees a cancelled result.
            DialogResult = false;
            Close();
        }
    }
}
