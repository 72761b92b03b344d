using System;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace Dialogs
{
    internal sealed class LoadingDialogView : UserControl, System.Windows.Markup.IComponentConnector
    {
        internal System.Windows.Controls.StackPanel contentPanel;
        internal DrareriaShared.UI.Controls.LoadingSpinner loadingSpinner;
        internal System.Windows.Controls.TextBlock messageText;
        internal System.Windows.Controls.StackPanel errorPanel;
        internal System.Windows.Controls.TextBlock errorText;
        private bool contentLoaded;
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

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this.contentLoaded)
            {
                return;
            }
            this.contentLoaded = true;
            System.Uri  resourceLocater = new System.Uri(ResourceStrings.fqv(-1226113251), System.UriKind.Relative);
            System.Windows.Application.LoadComponent((object)this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.contentPanel = ((System.Windows.Controls.StackPanel)(target));
                    return;
                case 2:
                    this.loadingSpinner = ((DrareriaShared.UI.Controls.LoadingSpinner)(target));
                    return;
                case 3:
                    this.messageText = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 4:
                    this.errorPanel = ((System.Windows.Controls.StackPanel)(target));
                    return;
                case 5:
                    this.errorText = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 6:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnCloseButtonClick);
                    return;
                default:
                    this.contentLoaded = true;
                    return;
            }
        }
    }
}
