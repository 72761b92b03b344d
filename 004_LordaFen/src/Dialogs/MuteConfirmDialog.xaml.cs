using System.Windows;
using DrareriaShared.UI.Controls;
using LordaFen.Services.CanvasBoard;

namespace Dialogs
{
    /// <summary>
    /// 确认对话框（模态），带“不再提示”勾选框：继续返回 true，取消或关闭返回 false。
    /// </summary>
    internal sealed partial class MuteConfirmDialog : SelroNexDialogBase
    {
        private MuteConfirmDialog(string message)
        {
            InitializeComponent();
            Title = "提示";
            // The custom title bar shows its own copy of the title.
            titleBar.Title = Title;
            messageText.Text = message;
        }

        /// <summary><paramref name="mute"/> is the check box state when the user continues,
        /// otherwise false.</summary>
        internal static bool Show(Window owner, string message, out bool mute)
        {
            var dlg = new MuteConfirmDialog(message) { Owner = owner };
            // Closing the window leaves DialogResult null, which counts as a cancel.
            bool confirmed = dlg.ShowDialog().GetValueOrDefault();
            // The check box is read after the dialog has closed.
            mute = ImageAdvicePolicy.MuteFrom(confirmed, dlg.muteCheck.IsChecked == true);
            return confirmed;
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window, and ShowDialog then returns true.
            DialogResult = true;
        }
    }
}
