/*
 * Runs a modal page-range picker backed by PageRangeDialogViewModel. SelectPageRange builds the
 * view model from the mode, current page and page count, then shows the dialog. On confirm it
 * converts the view model's state into a PageRangeSelection. The same view model instance is the
 * DataContext and the object read back after ShowDialog, and LoadAsync starts once the window has
 * loaded.
 */
using System.Windows;
using LordaFen.Utils;
using LordaFen.ViewModels;
using DrareriaShared.UI.Controls;

namespace Dialogs
{
    /// <summary>
    /// 页码范围选择对话框（模态）。取消时返回 null。
    /// </summary>
    internal sealed partial class PageRangeDialog : SelroNexDialogBase
    {
        private PageRangeDialogViewModel _viewModel;

        internal PageRangeDialog(PageRangeDialogViewModel viewModel)
        {
            InitializeComponent();
            SetViewModel(viewModel);
            DataContext = viewModel;
            Loaded += Dialog_Loaded;
        }

        internal PageRangeDialogViewModel GetViewModel()
        {
            return _viewModel;
        }

        private void SetViewModel(PageRangeDialogViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        internal static PageRangeSelection SelectPageRange(Window owner, PageRangeMode mode, int currentPage, int pageCount)
        {
            var dlg = new PageRangeDialog(new PageRangeDialogViewModel(mode, currentPage, pageCount, null));
            if (owner != null)
                dlg.Owner = owner;
            else
                WindowPlacement.PlaceWindow(dlg, false);

            if (!dlg.ShowDialog().GetValueOrDefault())
                return null;

            return dlg.GetViewModel().ToSelection();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // While the view model reports it cannot confirm, the click does nothing and the
            // dialog stays open.
            if (!GetViewModel().CanConfirm)
                return;

            DialogResult = true;
        }

        private async void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The window is already visible at this point, and the view model fills in its data
            // asynchronously afterwards.
            await GetViewModel().LoadAsync();
        }
    }
}
