using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using BrareRia.SelroNex.ViewModels;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

namespace Dialogs
{
    public sealed partial class ReceiptDetailDialog : SelroNexDialogBase, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        bool _contentLoaded;

        internal ReceiptDetailDialog(ISelroNexService service, string receiptId)
        {
            InitializeComponent();
            DataContext = new ReceiptDetailViewModel(service, receiptId);
        }

        internal void ShowOwnedDialog(Window owner)
        {
            Owner = owner;
            ShowDialog();
        }

        private static ScrollViewer FindScrollViewer(DependencyObject dependencyObject)
        {
            var childrenCount = VisualTreeHelper.GetChildrenCount(dependencyObject);
            for (var index = 0; index < childrenCount; index++)
            {
                var child = VisualTreeHelper.GetChild(dependencyObject, index);
                if (child is ScrollViewer scrollViewer)
                {
                    return scrollViewer;
                }

                var nestedResult = FindScrollViewer(child);
                if (nestedResult != null)
                {
                    return nestedResult;
                }
            }

            return null;
        }

        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as T;
        }

        private void OnRelatedVoucherNoMouseDown(object sender, MouseButtonEventArgs e)
        {
            var payment = (sender as FrameworkElement)?.Tag as PaymentAllocation;
            if (payment == null)
            {
                return;
            }

            if (DataContext is ReceiptDetailViewModel viewModel)
            {
                viewModel.ViewOrderCommand.Execute(payment);
                e.Handled = true;
            }
        }

        private void OnOpenRelatedVoucherStateButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ReceiptDetailViewModel viewModel)
            {
                viewModel.OpenVoucherCommand.Execute();
                e.Handled = true;
            }
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/BrareRia;component/selronex/views/dialogs/chargeoffrecorddetailview.xaml", System.UriKind.Relative);

#line 1 "..\..\AdShop\Views\Dialogs\ChargeOffRecordDetailView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
#line hidden
        }

        [GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCodeAttribute()]
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnOpenRelatedVoucherStateButtonMouseDown);
                    return;
                case 2:
                    ((System.Windows.Controls.Image)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnOpenRelatedVoucherStateButtonMouseDown);
                    return;
                case 3:
                    ((DrareriaShared.UI.Controls.SelroNexDataGrid)(target)).PreviewMouseWheel += new System.Windows.Input.MouseWheelEventHandler(this.OnDataGridPreviewMouseWheel);
                    return;
                case 5:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseWindow);
                    return;
            }

            this._contentLoaded = true;
        }

        [GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCodeAttribute()]
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
        {
            if (connectionId == 4)
            {
                ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnRelatedVoucherNoMouseDown);
            }
        }
    }
}
