/*
 * Help dialog for the quotation book that closes on Escape, on its close button, or just before it
 * launches the help page, and can be dragged with the left mouse button. Callers that have a
 * native host window pass its handle through SetOwnerHandle before showing the dialog.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using LordaFen.Common;

namespace LordaFen.Views
{
    /// <summary>
    /// QuotationBookHelpWindow.xaml 的交互逻辑
    /// 报价册帮助窗口
    /// </summary>
    public partial class QuotationBookHelpWindow : Window
    {
        public QuotationBookHelpWindow()
        {
            InitializeComponent();
        }

        internal void SetOwnerHandle(IntPtr ownerHandle)
        {
            if (ownerHandle == IntPtr.Zero)
            {
                return;
            }

            WindowInteropHelper helper = new WindowInteropHelper(this);
            // A zero handle is ignored, and this only fills an empty owner, so an owner already
            // attached is kept. Call it before ShowDialog so CenterOwner can use the owner.
            if (helper.Owner == IntPtr.Zero)
            {
                helper.Owner = ownerHandle;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            try
            {
                // DragMove throws when the left button is no longer down, so any failure just
                // cancels the drag.
                DragMove();
            }
            catch
            {
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OpenHelpButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            HelpLinkLauncher.OpenHelpPage();
        }
    }
}
