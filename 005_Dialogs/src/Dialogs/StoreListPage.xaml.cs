/*
 * Passes clicks in a store list to the StoreListViewModel found in the DataContext. A clicked
 * element's StoreInfo Tag becomes the store switched to, and the create control runs
 * CreateStoreCommand.
 */
using System.Windows.Controls;
using System.Windows.Input;
using BrareRia.SelroNex.ViewModels;

namespace Dialogs
{
    public sealed partial class CreateStoreView : UserControl
    {
        public CreateStoreView()
        {
            InitializeComponent();
        }

        /// <summary>A store in the list becomes the current store.</summary>
        private void OnStoreClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is StoreListViewModel vm && (sender as System.Windows.FrameworkElement)?.Tag is DrareriaShared.UI.Models.StoreInfo store)
            {
                // The returned task is not awaited, so the handler returns at once.
                vm.SwitchStoreAsync(store);
            }
        }

        private void CreateStore_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DataContext is StoreListViewModel vm)
            {
                // A null command is skipped.
                vm.CreateStoreCommand?.Execute();
            }
        }
    }
}
