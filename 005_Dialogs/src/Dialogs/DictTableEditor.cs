/*
 * Lets the user reorder a view model's items in a dialog and submit the new order. The constructor
 * copies the view model's items into a local observable collection, which becomes the data
 * context. Drag-and-drop moves entries within that copy. Confirm passes the reordered list to
 * SortItemsAsync and closes the root dialog with true only when that call reports success. Cancel
 * closes it with null and sends nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DrareriaShared.UI.Controls;
using BrareRia.SelroNex.ViewModels;
using MaterialDesignThemes.Wpf;

namespace Dialogs
{
    internal sealed partial class DictTableEditor : UserControl
    {
        private readonly DictTableViewModel _viewModel;
        private readonly ObservableCollection<object> _items;

        public DictTableEditor(DictTableViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _items = new ObservableCollection<object>(viewModel.Items);
            DataContext = _items;
        }

        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while the save runs so a second click cannot start another SortItemsAsync;
            // the finally block re-enables it even if the call throws or returns false.
            saveButton.IsEnabled = false;
            try
            {
                var ok = await _viewModel.SortItemsAsync(_items.ToList());
                // On false the dialog stays open with the user's ordering intact.
                if (ok)
                {
                    DialogHost.Close(DialogIds.SelroNexRootDialog, true);
                }
            }
            finally
            {
                saveButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogHost.Close(DialogIds.SelroNexRootDialog, null);
        }

        // Rows are reordered by dragging their grip (ListDragSort); the copy is what Save sends.
        private void OnGripDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => ListDragSort.GripDown(sender, e);

        private void OnGripUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => ListDragSort.GripUp(sender, e);

        private void OnGripMove(object sender, System.Windows.Input.MouseEventArgs e) => ListDragSort.GripMove(sender, e);

        private void OnListDragOver(object sender, DragEventArgs e) => ListDragSort.DragOver((ItemsControl)sender, e);

        private void OnListDrop(object sender, DragEventArgs e)
        {
            // TryDrop supplies the source and target indexes; nothing moves when it returns false.
            if (ListDragSort.TryDrop((ItemsControl)sender, e, out int oldIndex, out int newIndex))
            {
                _items.Move(oldIndex, newIndex);
            }
        }
    }
}
