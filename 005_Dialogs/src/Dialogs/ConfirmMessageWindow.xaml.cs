/*
 * Asks the user a yes-or-no question. The constructor fills the caption, title and message text,
 * and the Yes and No handlers record the answer and close the window. Callers read the answer
 * through IsConfirmed after the window closes. Holding the left button while moving the mouse
 * drags the window.
 */
using System.Windows;
using System.Windows.Input;

namespace Dialogs
{
    public sealed partial class ConfirmMessageWindow : Window
    {
        public ConfirmMessageWindow(string title, string message, string caption)
        {
            InitializeComponent();
            captionText.Text = caption;
            titleText.Text = title;
            messageText.Text = message;
        }

        public bool IsConfirmed() => _isConfirmed;

        private void SetConfirmed(bool value) => _isConfirmed = value;

        /// <summary>
        /// This stays false unless Yes is clicked, so closing the window any other way reads as not
        /// confirmed.
        /// </summary>
        private bool _isConfirmed;

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            SetConfirmed(true);
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            SetConfirmed(false);
            Close();
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }
    }
}
