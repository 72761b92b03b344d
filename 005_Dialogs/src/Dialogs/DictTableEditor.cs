using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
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

        /// <summary>
        /// Disabled during the await so a second click cannot start another save; finally
        /// re-enables it on failure, an exception or a false result.
        /// </summary>
        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            saveButton.IsEnabled = false;
            try
            {
                // The edited copy goes to the view model; the dialog closes with true only when it
                // returns true.
                var ok = await _viewModel.SortItemsAsync(_items.ToList());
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
            // A null result lets the caller tell cancel apart from a save.
            DialogHost.Close(DialogIds.SelroNexRootDialog, null);
        }
    }

}
