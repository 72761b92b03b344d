using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;

namespace DrareriaShared.UI.Controls
{
    /// <summary>
    /// A read-only grid for the store lists. The owner fills each row's context menu
    /// (<see cref="RowMenuRequested"/>), sorts on the server when a header is clicked
    /// (<see cref="SortRequested"/>, shown back through <see cref="RefreshArrows"/>), and hides the
    /// columns whose header <see cref="PermissionCheck"/> refuses (<see cref="ApplyColumns"/>).
    /// </summary>
    public class SelroNexDataGrid : DataGrid
    {
        public SelroNexDataGrid()
        {
            IsReadOnly = true;
            AutoGenerateColumns = false;
            SelectionMode = DataGridSelectionMode.Single;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            HeadersVisibility = DataGridHeadersVisibility.Column;
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            Loaded += (s, e) => ApplyColumns();
        }

        /// <summary>Fills the context menu of the row item that was right-clicked.</summary>
        public Action<object, ContextMenu> RowMenuRequested { get; set; }

        /// <summary>Gets the header caption of a clicked column; when set, the grid does not sort itself.</summary>
        public Action<string> SortRequested { get; set; }

        /// <summary>Says whether the column with this header caption may be shown.</summary>
        public Func<string, bool> PermissionCheck { get; set; }

        public void ApplyColumns()
        {
            foreach (var column in Columns)
            {
                string caption = Caption(column);
                bool allowed = PermissionCheck == null || string.IsNullOrEmpty(caption) || PermissionCheck(caption);
                column.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>Shows the sort arrow on the column with this caption and clears the others.</summary>
        public void RefreshArrows(string caption, bool ascending)
        {
            foreach (var column in Columns)
            {
                column.SortDirection = !string.IsNullOrEmpty(caption) && Caption(column) == caption
                    ? (ascending ? ListSortDirection.Ascending : ListSortDirection.Descending)
                    : (ListSortDirection?)null;
            }
        }

        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            if (SortRequested == null)
            {
                base.OnSorting(eventArgs);
                return;
            }
            eventArgs.Handled = true;
            SortRequested(Caption(eventArgs.Column));
        }

        protected override void OnPreviewMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseRightButtonUp(e);
            var row = FindRow(e.OriginalSource as DependencyObject);
            if (row == null || RowMenuRequested == null) return;
            SelectedItem = row.Item;
            if (ShowRowMenu(row.Item, row)) e.Handled = true;
        }

        /// <summary>Builds the menu of an item and opens it at the target; false when it has no entries.</summary>
        protected bool ShowRowMenu(object item, UIElement target)
        {
            if (RowMenuRequested == null) return false;
            var menu = new ContextMenu();
            RowMenuRequested(item, menu);
            if (menu.Items.Count == 0) return false;
            menu.PlacementTarget = target;
            menu.IsOpen = true;
            return true;
        }

        private static string Caption(DataGridColumn column) => column?.Header as string ?? column?.Header?.ToString() ?? string.Empty;

        private static DataGridRow FindRow(DependencyObject source)
        {
            while (source != null && !(source is DataGridRow))
            {
                source = source is Visual || source is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }
            return source as DataGridRow;
        }
    }
}
