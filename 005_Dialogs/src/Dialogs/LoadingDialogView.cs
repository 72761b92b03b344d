using System;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace Dialogs
{
    internal sealed partial class LoadingDialogView : UserControl
    {
        private string dialogIdentifier = ResourceStrings.fqv(-1226135241);

        internal LoadingDialogView(string message)
        {
            this.InitializeComponent();
            this.messageText.Text = message ?? ResourceStrings.fqv(-1226113042);
        }

        internal string GetDialogIdentifier()
        {
            return dialogIdentifier;
        }

        internal void SetDialogIdentifier(string passedValue)
        {
            dialogIdentifier = passedValue;
        }

        internal void ShowError(string cvu)
        {
            this.loadingSpinner.IsActive = false;
            this.contentPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.errorPanel.Visibility = System.Windows.Visibility.Visible;
            this.errorText.Text = cvu ?? ResourceStrings.fqv(-1226130705);
        }

        private void OnCloseButtonClick(object dialogHost, RoutedEventArgs args)
        {
            DialogHost.Close(this.GetDialogIdentifier());
        }
    }
}
