/*
 * Supplies the content of a MaterialDesign DialogHost dialog that shows a title and a message, and
 * can run an optional async action in place. While the action runs, a status text replaces the
 * primary button. A true result switches to a success layout, false shows a failure text, and an
 * exception shows the failure panel. Success sets dialogCompleted, after which changes to
 * PrimaryText or the confirm action no longer alter button or panel visibility. The confirm and
 * cancel buttons close the host named by HostIdentifier with true or false, and the owning window
 * is captured when the control loads.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using Prism.Regions;
using DrareriaShared.UI.Services;
using DrareriaShared.UI.Views;
using DrareriaShared.UI.Utilities;
using Controls = DrareriaShared.UI.Controls;

namespace Dialogs
{
    internal sealed partial class ConfirmationDialog : UserControl
    {
        /// <summary>
        /// Set through SetConfirmAction; while null the action panel is collapsed and a primary
        /// button click returns at once.
        /// </summary>
        private Func<Task<bool>> primaryAction;
        /// <summary>
        /// Set to true only by ShowSuccess and never cleared here; the PrimaryText callback and
        /// SetConfirmAction check it so the success layout is not undone.
        /// </summary>
        private bool dialogCompleted;
        /// <summary>
        /// Stays null until Loaded fires, so GetOwnerWindow returns null before then, and also when
        /// the control is not inside a Window.
        /// </summary>
        private Window hostWindow;

        public ConfirmationDialog()
        {
            this.InitializeComponent();
            this.Loaded += this.OnControlLoaded;
        }

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(ConfirmationDialog));

        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
            nameof(Message), typeof(string), typeof(ConfirmationDialog));

        public static readonly DependencyProperty PrimaryTextProperty = DependencyProperty.Register(
            nameof(PrimaryText), typeof(string), typeof(ConfirmationDialog),
            new PropertyMetadata(null, OnPrimaryTextPropertyChanged));

        public static readonly DependencyProperty IsDangerProperty = DependencyProperty.Register(
            nameof(IsDanger), typeof(bool), typeof(ConfirmationDialog),
            new PropertyMetadata(false, OnDangerPropertyChanged));

        /// <summary>
        /// Defaults to DialogHostService.RootDialogId, so the confirm and cancel buttons close the
        /// root host unless another identifier is set.
        /// </summary>
        public static readonly DependencyProperty HostIdentifierProperty = DependencyProperty.Register(
            nameof(HostIdentifier), typeof(string), typeof(ConfirmationDialog),
            new PropertyMetadata(DialogHostService.RootDialogId));

        public Window GetOwnerWindow()
        {
            return hostWindow;
        }

        private void SetHostWindow(Window value)
        {
            hostWindow = value;
        }

        public string Title
        {
            get { return (string)this.GetValue(TitleProperty); }
            set { this.SetValue(TitleProperty, value); }
        }

        public string Message
        {
            get { return (string)this.GetValue(MessageProperty); }
            set { this.SetValue(MessageProperty, value); }
        }

        public string PrimaryText
        {
            get { return (string)this.GetValue(PrimaryTextProperty); }
            set { this.SetValue(PrimaryTextProperty, value); }
        }

        private static void OnPrimaryTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ConfirmationDialog)d;
            if (control.dialogCompleted)
            {
                return;
            }

            // Only a non-empty string shows the confirm button: null or "" collapses it, and
            // "Delete" makes it visible.
            control.confirmButton.Visibility = e.NewValue is string text && !string.IsNullOrEmpty(text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public bool IsDanger
        {
            get { return (bool)this.GetValue(IsDangerProperty); }
            set { this.SetValue(IsDangerProperty, value); }
        }

        private static void OnDangerPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ConfirmationDialog)d;
            var isDanger = (bool)e.NewValue;
            // A resource reference, unlike a fixed brush, keeps the icon in step with theme
            // resource changes; true picks ErrorBrush and false picks PrimaryTextBrush.
            control.statusIcon.SetResourceReference(Control.ForegroundProperty, isDanger ? "ErrorBrush" : "PrimaryTextBrush");
        }

        public string HostIdentifier
        {
            get { return (string)this.GetValue(HostIdentifierProperty); }
            set { this.SetValue(HostIdentifierProperty, value); }
        }

        /// <summary>
        /// Reports whether the primary action succeeded, not which of the confirm or cancel buttons
        /// was pressed.
        /// </summary>
        public bool IsConfirmed()
        {
            return dialogCompleted;
        }

        public Func<Task<bool>> GetConfirmAction()
        {
            return primaryAction;
        }

        public void SetConfirmAction(Func<Task<bool>> value)
        {
            primaryAction = value;

            // After success the action panel stays collapsed whatever value is passed, though the
            // new action is still stored.
            if (!this.dialogCompleted)
            {
                this.actionPanel.Visibility = value == null
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        private async void OnPrimaryButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.primaryAction == null)
            {
                return;
            }

            // The button is disabled while the action is awaited, and finally re-enables it
            // whatever the outcome; ShowStatus has already collapsed it by then.
            this.primaryButton.IsEnabled = false;
            this.ShowStatus(LocalizationService.Get("Shared.Dialog.ExecutingAction"));

            try
            {
                var success = await this.primaryAction();
                if (success)
                {
                    this.ShowSuccess();
                }
                else
                {
                    // A false result leaves dialogCompleted false, so confirm-button visibility
                    // still follows PrimaryText.
                    this.ShowStatus(LocalizationService.Get("Shared.Dialog.ActionFailed"));
                }
            }
            catch
            {
                // Any exception from the action ends here; it is not rethrown and only the failure
                // panel is shown.
                this.ShowFailedPanel();
            }
            finally
            {
                this.primaryButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// ShowStatus and ShowFailedPanel each show exactly one of statusText and statusPanel, and
        /// both collapse the primary button.
        /// </summary>
        private void ShowStatus(string text)
        {
            this.primaryButton.Visibility = Visibility.Collapsed;
            this.statusPanel.Visibility = Visibility.Collapsed;
            this.statusText.Text = text;
            this.statusText.Visibility = Visibility.Visible;
        }

        private void ShowFailedPanel()
        {
            this.primaryButton.Visibility = Visibility.Collapsed;
            this.statusText.Visibility = Visibility.Collapsed;
            this.statusPanel.Visibility = Visibility.Visible;
        }

        private void ShowSuccess()
        {
            // Writes the title and message TextBlocks directly and hides both the action panel and
            // the confirm button.
            this.dialogCompleted = true;
            this.statusIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.CheckCircleOutline;
            this.statusIcon.SetResourceReference(Control.ForegroundProperty, ThemeResourceKeyV2.VoucherPostedState);
            this.titleText.Text = LocalizationService.Get("Shared.Dialog.SuccessTitle");
            this.messageText.Text = LocalizationService.Get("Shared.Dialog.SuccessMessage");
            this.actionPanel.Visibility = Visibility.Collapsed;
            this.confirmButton.Visibility = Visibility.Collapsed;
        }

        private void OnConfirmButtonClick(object sender, RoutedEventArgs e)
        {
            // The boolean is passed as the close parameter to the host with this identifier: true
            // here, false for cancel.
            MaterialDesignThemes.Wpf.DialogHost.Close(this.HostIdentifier, true);
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.Close(this.HostIdentifier, false);
        }

        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            SetHostWindow(window);
        }
    }
}
