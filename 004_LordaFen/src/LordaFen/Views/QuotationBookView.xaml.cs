/*
 * Hosts the quotation book page and routes its UI events into an OrderMarkViewModel created for
 * each view. The product and material pickers are refilled from the view model's matching lists
 * each time their button opens them, and a picked item comes back through the picker's change
 * event. Null picks never reach the view model. Page visibility, the mark-help overlay flag and
 * popup closing are handled here too, and the help window opens modally, owned by the host window
 * when a handle is available.
 */
using LordaFen.Common;
using LordaFen.ViewModels;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LordaFen.Views
{
    /// <summary>
    /// QuotationBookView.xaml 的交互逻辑
    /// </summary>
    public partial class QuotationBookView : UserControl
    {
        public QuotationBookView()
        {

            InitializeComponent();
            // Every handler reads the view model back through DataContext, so replacing
            // DataContext with another type makes them silently do nothing.
            this.DataContext = new OrderMarkViewModel();
            
            // 订阅选择器的选中事件
            ProductPicker.SelectedProductChanged += ProductSelector_SelectedProductChanged;
            MaterialPicker.SelectedMaterialChanged += MaterialSelector_SelectedMaterialChanged;
            
            // 订阅可见性变化事件
            this.IsVisibleChanged += QuotationBookView_IsVisibleChanged;
        }
        
        /// <summary>
        /// 获取 ViewModel
        /// </summary>
        private OrderMarkViewModel GetViewModel()
        {
            return this.DataContext as OrderMarkViewModel;
        }
        
        /// <summary>
        /// 显示产品选择器（点击产品标识选择器按钮时触发）
        /// 打开时传入匹配的产品数据
        /// </summary>
        private void ShowProductSelector(object sender, RoutedEventArgs e)
        {
            var vm = GetViewModel();
            if (vm == null) return;
            
            // Products are fetched on each opening, so the list reflects the view model's matches
            // at that moment rather than when the page loaded.
            ProductPicker.Products = vm.GetMatchingProducts();
            ProductPicker.Open(ProductPickerButton);
        }
        
        /// <summary>
        /// 显示材质选择器（点击材质标识选择器按钮时触发）
        /// 打开时传入匹配的材质数据
        /// </summary>
        private void ShowMaterialSelector(object sender, RoutedEventArgs e)
        {
            var vm = GetViewModel();
            if (vm == null) return;
            
            // Same refresh-on-open rule as the product picker.
            MaterialPicker.Materials = vm.GetMatchingMaterials();
            MaterialPicker.Open(MaterialPickerButton);
        }

        /// <summary>
        /// 显示标记 AI 使用说明遮罩
        /// </summary>
        private void ShowMarkHelp(object sender, RoutedEventArgs e)
        {
            var vm = GetViewModel();
            if (vm != null)
            {
                vm.IsMarkHelpOpen = true;
            }
        }

        /// <summary>
        /// 关闭标记 AI 使用说明遮罩
        /// </summary>
        private void HideMarkHelp(object sender, RoutedEventArgs e)
        {
            var vm = GetViewModel();
            if (vm != null)
            {
                vm.IsMarkHelpOpen = false;
            }
        }
        
        /// <summary>
        /// 产品被选中时的回调
        /// </summary>
        private void ProductSelector_SelectedProductChanged(Product selectedProduct)
        {
            // A null selection is dropped here, so clearing the picker never calls
            // OnProductSelected.
            if (selectedProduct != null)
            {
                var vm = GetViewModel();
                if (vm != null)
                {
                    vm.OnProductSelected(selectedProduct);
                }
            }
        }
        
        /// <summary>
        /// 材质被选中时的回调
        /// </summary>
        private void MaterialSelector_SelectedMaterialChanged(Material selectedMaterial)
        {
            if (selectedMaterial != null)
            {
                var vm = GetViewModel();
                if (vm != null)
                {
                    vm.OnMaterialSelected(selectedMaterial);
                }
            }
        }
        
        /// <summary>
        /// 可见性变化事件
        /// </summary>
        private void QuotationBookView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue arrives boxed; the pattern match unboxes it and skips anything that is not
            // a bool.
            if (e.NewValue is bool isVisible)
            {
                OrderMarkViewModel vm = this.DataContext as OrderMarkViewModel;
                vm?.OnPageVisibilityChanged(isVisible);
            }
        }

        /// <summary>
        /// 关闭按钮所在的弹出层
        /// </summary>
        private void ClosePopupClick(object sender, RoutedEventArgs e)
        {
            // Walks logical parents from the clicked element up to the nearest Popup. The logical
            // tree is used because a Popup's content lives in its own visual tree, so visual
            // parents would not lead back to the Popup. Only the nearest Popup is closed, and
            // nothing happens if none is found.
            for (DependencyObject node = sender as DependencyObject; node != null; node = LogicalTreeHelper.GetParent(node))
            {
                if (node is System.Windows.Controls.Primitives.Popup popup)
                {
                    popup.IsOpen = false;
                    return;
                }
            }
        }

        private void OpenHelpClick(object sender, RoutedEventArgs e)
        {
            QuotationBookHelpWindow helpWindow = new QuotationBookHelpWindow();
            // With a host handle, the dialog is owned by and centred on the host window; otherwise
            // it centres on the screen. ShowDialog then blocks until the help window closes.
            IntPtr hostHandle = CdrServiceLocator.GetCurrentHostHandle();
            if (hostHandle != IntPtr.Zero)
            {
                helpWindow.SetOwnerHandle(hostHandle);
                helpWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                helpWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            helpWindow.ShowDialog();
        }

        private void OpenHelpLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HelpLinkLauncher.OpenHelpPage();
        }

        private void SelroNexInviteLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Services or Navigation may be null, and in that case the click does nothing.
            AttachBridge.Services?.Navigation?.OpenSelroNexInvitations();
        }
    }
}
