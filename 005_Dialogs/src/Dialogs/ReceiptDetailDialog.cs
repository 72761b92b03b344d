/*
 * A modal window that shows the details of one receipt through ReceiptDetailViewModel. Clicks on a
 * related voucher number or on the voucher state button run the view model's commands. The mouse
 * wheel over the allocation grid is redirected so the surrounding content scrolls.
 */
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
    public sealed partial class ReceiptDetailDialog : SelroNexDialogBase
    {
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

        /// <summary>
        /// Depth-first search of the visual descendants, returning the first ScrollViewer in child
        /// order or null; the starting object itself is not tested.
        /// </summary>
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

        /// <summary>
        /// Walks up the visual tree and returns the nearest ancestor of type T, excluding the child
        /// itself, or null at the root.
        /// </summary>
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
            // Each voucher element carries its PaymentAllocation in Tag; any other sender or tag
            // is ignored.
            var payment = (sender as FrameworkElement)?.Tag as PaymentAllocation;
            if (payment == null)
            {
                return;
            }

            if (DataContext is ReceiptDetailViewModel viewModel)
            {
                viewModel.ViewOrderCommand.Execute(payment);
                // The event is marked handled only when the command has actually run.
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
        /// The allocation grid scrolls with the dialog: the wheel goes to the dialog's scroll
        /// viewer, or to the grid's parent when there is none.
        /// </summary>
        private void OnDataGridPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Skips wheel events that something else has already handled.
            if (e.Handled || !(sender is DependencyObject source))
            {
                return;
            }

            // Only ancestors are searched, so the grid's own template ScrollViewer, which is a
            // descendant, is skipped and the outer viewer is found.
            ScrollViewer outer = FindParent<ScrollViewer>(source);
            if (outer != null)
            {
                // A positive Delta means the wheel rolled away from the user, so subtracting it
                // scrolls up: an offset of 300 with a Delta of 120 becomes 180.
                outer.ScrollToVerticalOffset(outer.VerticalOffset - e.Delta);
                e.Handled = true;
                return;
            }

            OrderDetailDialog.ForwardMouseWheel(source, e);
        }
    }
}
