/*
 * Wires an order grid to whatever OrderListViewModel is the current DataContext. The grid's
 * permission, sort and row-menu delegates read DataContext on each call, not a captured view
 * model. On a DataContext change the handler moves the PropertyChanged subscription from the old
 * view model to the new one, and refreshes the sort arrows and columns. Row menus come in two
 * sets: restore and hard delete in recycle-bin mode, and otherwise detail, plus edit and cancel
 * when editing is allowed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DrareriaShared.UI;
using DrareriaShared.UI.Models;
using BrareRia.SelroNex.ViewModels;
using MD = MaterialDesignThemes.Wpf;

namespace Dialogs
{
    public sealed partial class OrderListView : UserControl
    {
        public OrderListView()
        {
            InitializeComponent();

            WireGrid();
            DataContextChanged += OnDataContextChanged;
        }

        private void WireGrid()
        {
            // The comparison with true turns a missing view model into false, so nothing is
            // permitted without one.
            OrderGrid.PermissionCheck = caption => (DataContext as OrderListViewModel)?.HasPermission(caption) == true;

            // With no OrderListViewModel in DataContext, the null-conditional makes a sort request
            // do nothing.
            OrderGrid.SortRequested = caption =>
                (DataContext as OrderListViewModel)?.SortCommand.Execute(caption);

            OrderGrid.RowMenuRequested = (item, menu) =>
            {
                if (item is OrderModel m && DataContext is OrderListViewModel vm)
                    FillMenu(menu, m, vm);
            };
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing from the old view model keeps it from refreshing this grid after it
            // has been replaced.
            if (e.OldValue is OrderListViewModel oldVm)
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;
            if (e.NewValue is OrderListViewModel newVm)
            {
                newVm.PropertyChanged += OnViewModelPropertyChanged;
                // No PropertyChanged event fires for values already set, so the arrows and columns
                // are brought up to date right away.
                OrderGrid.RefreshArrows(newVm.SortColumn, newVm.SortAsc);
                OrderGrid.ApplyColumns();
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the one property name returned by ResourceStrings.fqv triggers an arrow
            // refresh, and every other change is ignored.
            if (e.PropertyName != ResourceStrings.fqv(-1226156828)) return;
            if (DataContext is OrderListViewModel vm)
                OrderGrid.RefreshArrows(vm.SortColumn, vm.SortAsc);
        }

        private static void FillMenu(ContextMenu menu, OrderModel m, OrderListViewModel vm)
        {
            // In recycle-bin mode the menu has only restore and hard delete, and it returns before
            // the normal items are added.
            if (vm.IsRecycleBin)
            {
                menu.Items.Add(SelroNexIcons.IconMenuItem(
                    "rstr", "Khôi phục",
                    vm.RestoreOrderCommand, m, true));
                // A null order counts as not hard-deletable. The item is then added disabled, with
                // a tooltip giving the reason.
                var canHard = m?.CanHardDelete ?? false;
                var hardDeleteItem = SelroNexIcons.IconMenuItem(
                    "hdl", "Xóa cứng",
                    vm.HardDeleteOrderCommand, m, canHard);
                if (!canHard)
                    hardDeleteItem.ToolTip = "Đơn đã đối soát / quyết toán — không thể xóa";
                menu.Items.Add(hardDeleteItem);
                return;
            }

            menu.Items.Add(SelroNexIcons.IconMenuItem(
                "eye", "Xem chi tiết",
                vm.ViewDetailCommand, m, true));
            // Edit and cancel appear only when the view model allows order editing, while view
            // detail is always offered.
            if (vm.CanEditOrder)
            {
                menu.Items.Add(SelroNexIcons.IconMenuItem(
                    "pen", "Chỉnh sửa đơn",
                    vm.EditCommand, m, true));
                menu.Items.Add(SelroNexIcons.IconMenuItem(
                    "cnc", "Hủy đơn",
                    vm.CancelOrderCommand, m, true));
            }
        }

        private void OnRowButtonClick(object sender, RoutedEventArgs e)
        {
            // Opens the same row menu as RowMenuRequested, anchored at the clicked button.
            if (sender is Button btn && btn.DataContext is OrderModel m)
                OrderGrid.ShowRowMenuAt(m, btn);
        }

        /// <summary>
        /// Walks up the visual tree from d, including d itself. It returns the nearest element of
        /// type T, or null when the root is passed with none found.
        /// </summary>
        private static T FindParent<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T match) return match;
                d = VisualTreeHelper.GetParent(d);
            }
            return null;
        }
    }
}
