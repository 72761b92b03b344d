/*
 * Modal notice that shows a message and focuses the OK button on load. It can reveal a detail
 * line, adding 26 to the window height, and returns true only when confirmed.
 */
using System.Windows;
using DrareriaShared.UI.Controls;

namespace Dialogs
{
    /// <summary>
    /// 提示弹窗：显示一条消息，可选附带说明行；确认后返回 true。
    /// </summary>
    internal sealed partial class NoticeDialog : SelroNexDialogBase
    {
        private NoticeDialog(string message, bool showDetail)
        {
            InitializeComponent();
            MessageBlock.Text = "" + message + "";
            if (showDetail)
            {
                DetailBlock.Visibility = Visibility.Visible;
                Height += 26d;
            }
            Loaded += NoticeDialog_Loaded;
        }

        internal static bool ShowNotice(Window owner, string message, bool showDetail)
        {
            // GetValueOrDefault turns a null result, such as closing from the title bar, into
            // false.
            return new NoticeDialog(message, showDetail) { Owner = owner }.ShowDialog().GetValueOrDefault();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void NoticeDialog_Loaded(object sender, RoutedEventArgs e)
        {
            OkButton.Focus();
        }
    }
}
