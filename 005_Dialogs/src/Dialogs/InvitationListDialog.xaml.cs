using System.Windows;
using BrareRia.SelroNex.ViewModels;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Services;

namespace Dialogs
{
    /// <summary>
    /// The staff invitations (InvitationListViewModel): the ones received, to accept or decline,
    /// and the ones sent. HasChanges tells the caller an invitation was accepted.
    /// </summary>
    internal sealed partial class InvitationListDialog : SelroNexDialogBase
    {
        private readonly InvitationListViewModel _viewModel;
        private bool _hasChanges;

        internal InvitationListDialog(ISelroNexService service, Window owner)
        {
            InitializeComponent();
            Owner = owner;
            _viewModel = new InvitationListViewModel(service);
            _viewModel.AddRefreshCallback(() => _hasChanges = true);
            DataContext = _viewModel;
        }

        internal bool HasChanges()
        {
            return _hasChanges;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
