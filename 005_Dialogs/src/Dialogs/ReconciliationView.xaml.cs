/*
 * Code-behind for a reconciliation screen with two grids: primaryGrid lists orders and
 * secondaryGrid lists payments. The constructor gives primaryGrid a sort callback and gives both
 * grids row-menu callbacks. Header sort requests re-sort the primary grid's default collection
 * view and toggle the direction when the same column is requested again. Double-clicks and
 * context-menu items find the row's item and check both its type and the DataContext view model.
 * They then open an order through ViewCommand or print a payment's receipt.
 */
using DrareriaShared.UI;
using DrareriaShared.UI.Models;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;


namespace Dialogs
{
    /// <summary>
    /// Interaction logic for ReconciliationView.xaml
    /// </summary>
    public sealed partial class ReconciliationView : UserControl
    {
        /// <summary>
        /// Name of the column last sorted; null at first, so the first request for any column sorts
        /// ascending.
        /// </summary>
        private string sortColumn;
        private bool sortAscending = true;
        public ReconciliationView()
        {
            InitializeComponent();
            // Only the primary grid gets sort handling.
            primaryGrid.SortRequested = new Action<string>(SortByColumn);
            // primaryGrid 是訂單對帳明細的 DataGrid
            primaryGrid.RowMenuRequested = new Action<object, ContextMenu>(OnPrimaryRowMenu);
            // secondaryGrid 是付款對帳明細的 DataGrid
            secondaryGrid.RowMenuRequested = new Action<object, ContextMenu>(OnSecondaryRowMenu);
        }

        private void SortByColumn(string title)
        {
            if (string.IsNullOrEmpty(title))
                return;

            // Example: requesting "Amount" twice sorts ascending, then descending; requesting
            // "Date" next starts again at ascending.
            if (sortColumn == title)
                sortAscending = !sortAscending;
            else
            {
                sortColumn = title;
                sortAscending = true;
            }
            // Sorting is applied to the default view of the ItemsSource. When there is no view,
            // for example because ItemsSource is null, the method returns without sorting.
            var view = CollectionViewSource.GetDefaultView(primaryGrid.ItemsSource);
            if (view == null)
                return;
            var direction = sortAscending
                ? ListSortDirection.Ascending
                : ListSortDirection.Descending;
            // DeferRefresh holds back the view's refresh until disposal, so the Clear and the Add
            // cause a single re-sort.
            using (view.DeferRefresh())
            {
                view.SortDescriptions.Clear();
                // The column title is used as the property path, and only one sort key is kept at
                // a time.
                view.SortDescriptions.Add(
                    new SortDescription(title, direction));
            }
            primaryGrid.RefreshArrows(title, sortAscending);
        }

        private static T FindAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            // Walks up the visual tree from the clicked element, including the element itself, to
            // the nearest T. It returns null when there is none, e.g. a click on a header or on
            // empty space.
            while (node != null)
            {
                if (node is T typed)
                    return typed;
                node = VisualTreeHelper.GetParent(node);
            }
            return null;
        }
        // 訂單對帳明細列的雙擊：開啟該訂單
        private void PrimaryGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The null-conditional and type patterns make a double-click outside a row, or with
            // another DataContext, do nothing.
            if (FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is OrderModel order && DataContext is BrareRia.SelroNex.ViewModels.ReconciliationViewModel viewModel)
                viewModel.ViewCommand.Execute(order);
        }

        // 付款對帳明細列的雙擊：開啟該收款單
        private void SecondaryGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is PaymentModel payment && DataContext is BrareRia.SelroNex.ViewModels.ReconciliationViewModel viewModel)
                viewModel.PrintReceipt(payment);
        }

        // 訂單對帳明細列的右鍵選單
        private void OnPrimaryRowMenu(object item, ContextMenu menu)
        {
            // The menu is left unchanged when the item is not an order or the view model is
            // missing.
            if (!(item is OrderModel order) || !(DataContext is BrareRia.SelroNex.ViewModels.ReconciliationViewModel viewModel))
                return;

            // The order is passed as the command parameter, so this item runs the same ViewCommand
            // as double-clicking the row.
            menu.Items.Add(SelroNexIcons.IconMenuItem("檢視工程", "M15,16V8C15,6.89 14.1,6 13,6H3A2,2 0 0,0 1,8V16H3C3,17.66 4.34,19 6,19C7.66,19 9,17.66 9,16H15C15,17.66 16.34,19 18,19C19.66,19 21,17.66 21,16H15M6,17.5A1.5,1.5 0 1,1 6,14.5A1.5,1.5 0 0,1 6,17.5M18,17.5A1.5,1.5 0 1,1 18,14.5A1.5,1.5 0 0,1 18,17.5Z", viewModel.ViewCommand, order, true));
        }

        // 付款對帳明細列的右鍵選單
        private void OnSecondaryRowMenu(object item, ContextMenu menu)
        {
            // The payment is captured in the click handler and passed to PrintReceipt when the
            // item is clicked.
            if (item is PaymentModel payment && DataContext is BrareRia.SelroNex.ViewModels.ReconciliationViewModel viewModel)
                menu.Items.Add(SelroNexIcons.IconMenuItem("檢視工程", "M15,16V8C15,6.89 14.1,6 13,6H3A2,2 0 0,0 1,8V16H3C3,17.66 4.34,19 6,19C7.66,19 9,17.66 9,16H15C15,17.66 16.34,19 18,19C19.66,19 21,17.66 21,16H15M6,17.5A1.5,1.5 0 1,1 6,14.5A1.5,1.5 0 0,1 6,17.5M18,17.5A1.5,1.5 0 1,1 18,14.5A1.5,1.5 0 0,1 18,17.5Z", new Action(() => viewModel.PrintReceipt(payment))));
        }
    }
}
