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

        private void CreateStore_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A DataContext of any other type, or a null command, makes the click do nothing.
            if (DataContext is StoreListViewModel vm)
            {
                vm.CreateStoreCommand?.Execute();
            }
        }
    }
}
