/*
 * Lets the user drag materials into a new order and save that order from a dialog. The view binds
 * to its own ObservableCollection copied from the view model's Materials, so drops reorder only
 * this copy. Save passes the copy's current order to SaveSortOrderAsync, and a successful save
 * closes the named DialogHost with true. Cancel closes it with no result, and the reordered copy
 * is dropped.
 */
using DrareriaShared.UI;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using BrareRia.SelroNex.ViewModels;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace Dialogs
{
    /// <summary>
    /// Interaction logic for MaterialManageView.xaml
    /// </summary>
    internal sealed partial class MaterialManageView : UserControl
    {
        private readonly MaterialManageViewModel viewModel;
        private readonly ObservableCollection<Material> materials;

        public MaterialManageView(MaterialManageViewModel viewModel)
        {
            InitializeComponent();
            this.viewModel = viewModel;

            // Copying leaves the view model's Materials list unchanged while the user drags rows.
            materials = new ObservableCollection<Material>(viewModel.Materials);
            // The collection itself is the DataContext, so the XAML binds straight to the list.
            DataContext = materials;
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled so a second click cannot start another save while this one is awaited;
            // finally re-enables it even if the save throws.
            saveButton.IsEnabled = false;
            try
            {
                // Snapshot taken in the on-screen order.
                var selectedItems = materials.ToList();
                var success = await viewModel.SaveSortOrderAsync(selectedItems);

                // When the save reports false, the dialog stays open so the user can try again.
                if (success)
                {
                    DialogHost.Close(MaterialManageViewModel.DialogHostName, true);
                }
            }
            finally
            {
                saveButton.IsEnabled = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogHost.Close(MaterialManageViewModel.DialogHostName);
        }

        // Rows are reordered by dragging their grip (ListDragSort); the copy is what Save sends.
        private void OnGripDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => ListDragSort.GripDown(sender, e);

        private void OnGripUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => ListDragSort.GripUp(sender, e);

        private void OnGripMove(object sender, System.Windows.Input.MouseEventArgs e) => ListDragSort.GripMove(sender, e);

        private void OnListDragOver(object sender, DragEventArgs e) => ListDragSort.DragOver((ItemsControl)sender, e);

        private void OnListDrop(object sender, DragEventArgs e)
        {
            // TryDrop reports the dragged row's old and new index; Move raises a Move change so
            // the bound list updates in place.
            if (ListDragSort.TryDrop((ItemsControl)sender, e, out int oldIndex, out int newIndex))
            {
                materials.Move(oldIndex, newIndex);
            }
        }
    }
}
