/*
 * Modal two-choice dialog: the reopen button sets ReopenRequested and a true DialogResult, the
 * support button sets both false, and each closes the window.
 */
using System.Windows;

namespace LordaFen.Views
{
    public partial class PaymentBrowserClosedWindow : Window
    {
        private bool _reopenRequested;

        public PaymentBrowserClosedWindow()
        {
            InitializeComponent();
        }

        public bool ReopenRequested
        {
            get { return _reopenRequested; }
        }

        private void ReopenButton_Click(object sender, RoutedEventArgs e)
        {
            _reopenRequested = true;
            DialogResult = true;
            Close();
        }

        private void SupportButton_Click(object sender, RoutedEventArgs e)
        {
            _reopenRequested = false;
            DialogResult = false;
            Close();
        }
    }
}
