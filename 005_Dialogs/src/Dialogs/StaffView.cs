/*
 * Gives a StaffViewModel data context the window that hosts this control.
 */
using System.Windows;
using System.Windows.Controls;
using BrareRia.SelroNex.ViewModels;

namespace Dialogs
{
    public sealed partial class StaffView : UserControl
    {
        public StaffView()
        {
            InitializeComponent();
            Loaded += StaffView_Loaded;
        }

        private void StaffView_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs on Loaded because Window.GetWindow finds no window before the control is
            // in one; any other DataContext type is ignored.
            var viewModel = DataContext as StaffViewModel;
            if (viewModel != null)
            {
                viewModel.SetOwnerWindow(Window.GetWindow(this));
            }
        }
    }
}
