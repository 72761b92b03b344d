using System.Windows;
using System.Windows.Controls;
using DrareriaShared.UI.Controls;

namespace Dialogs
{
    /// <summary>A note shown in the new-order dialog's host, closed by its button.</summary>
    internal sealed partial class CloseDialogView : UserControl
    {
        public CloseDialogView()
        {
            InitializeComponent();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            DialogHostSafe.Close(DialogHostRoot.SelroNexIdentifier, null);
        }
    }
}
