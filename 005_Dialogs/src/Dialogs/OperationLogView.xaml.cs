/*
 * A log list view where clicking a navigable entry asks the view model to navigate to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrareriaShared.UI.Models;
using BrareRia.SelroNex.ViewModels;

namespace Dialogs
{
    public sealed partial class OperationLogView : UserControl
    {
        public OperationLogView()
        {
            InitializeComponent();
        }

        private OperationLogViewModel GetViewModel()
        {
            return DataContext as OperationLogViewModel;
        }

        private void OnEntryMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Non-navigable entries and clicks outside an entry are left unhandled, so they keep
            // their normal behavior.
            if (sender is FrameworkElement element && element.DataContext is OperationLogEntry entry && entry.CanNavigate)
            {
                GetViewModel()?.NavigateCommand?.Execute(entry);
                // The event is marked handled even when the DataContext is not an
                // OperationLogViewModel or has no NavigateCommand, and in that case nothing runs.
                e.Handled = true;
            }
        }
    }
}
