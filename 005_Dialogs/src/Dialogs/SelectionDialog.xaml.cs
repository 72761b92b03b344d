using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrareRia.Views;

namespace Dialogs
{
    public sealed partial class SelectionDialog : Window
    {
        public SelectionDialog(string message, IEnumerable<string> items)
        {
            // InitializeComponent must run first, because Connect is what assigns MessageText and
            // ItemsList.
            InitializeComponent();
            MessageText.Text = message;
            ItemsList.ItemsSource = items;
        }

        /// <summary>
        /// Defaults to false, so closing the dialog any way other than OK reports it as not
        /// confirmed.
        /// </summary>
        private bool confirmed;

        // Public API
        /// <summary>
        /// Returns whether the user confirmed.
        /// </summary>
        public bool GetConfirmed() => confirmed;

        /// <summary>
        /// Sets the confirmation result.
        /// </summary>
        private void SetConfirmed(bool value)
        {
            confirmed = value;
        }

        // Event handlers
        /// <summary>
        /// Closes the dialog after the user confirms.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SetConfirmed(true);
            Close();
        }

        /// <summary>
        /// Closes the dialog after the user cancels.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            SetConfirmed(false);
            Close();
        }

        /// <summary>
        /// Lets users drag the window with the left mouse button.
        /// </summary>
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // DragMove requires the left button to be pressed. Without this check, plain mouse
            // movement would call it in an invalid state.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Shows the dialog and returns whether the user confirmed.
        /// </summary>
        public static bool ShowSelection(string message, IEnumerable<string> items)
        {
            try
            {
                var dialog = new SelectionDialog(message, items);
                var owner = System.Windows.Application.Current?.MainWindow;
                var mainView = owner as MainView;

                // WPF does not accept a window that has never been shown as Owner. The dialog is
                // only attached to a visible main window and otherwise centers on screen.
                if (owner != null && owner.IsVisible)
                {
                    dialog.Owner = owner;
                    mainView?.PrepareOwnerForDialog();
                }
                else
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // Blocks until the dialog closes. GetConfirmed then reflects whichever button, if
                // any, was used.
                dialog.ShowDialog();
                return dialog.GetConfirmed();
            }
            catch (Exception ex)
            {
                // Any failure while building or showing the dialog is reported and treated as not
                // confirmed.
                System.Windows.MessageBox.Show(ResourceStrings.fqv(-1226298042) + ex.Message + ResourceStrings.fqv(-1226118338) + ex.StackTrace, ResourceStrings.fqv(-1226298011), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                (System.Windows.Application.Current?.MainWindow as MainView)?.RestoreOwnerOccupancy();
            }
        }
    }
}
