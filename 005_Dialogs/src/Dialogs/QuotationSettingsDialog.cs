/*
 * Dialog that creates its own QuotationSettingsViewModel and binds it as the data context.
 */
using System.Windows;
using DrareriaShared.UI.Controls;
using BrareRia.SelroNex.ViewModels;

namespace Dialogs
{
    internal sealed partial class QuotationSettingsDialog : SelroNexDialogBase
    {
        private readonly QuotationSettingsViewModel _viewModel;

        public QuotationSettingsDialog()
        {
            InitializeComponent();
            _viewModel = new QuotationSettingsViewModel();
            DataContext = GetViewModel();
        }

        /// <summary>
        /// Returns the instance bound in the constructor, so callers see what the dialog edits.
        /// </summary>
        internal QuotationSettingsViewModel GetViewModel()
        {
            return _viewModel;
        }
    }
}
