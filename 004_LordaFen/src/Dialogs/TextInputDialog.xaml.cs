/*
 * Shows a modal single-line text prompt. Both static entry points build the dialog with fixed
 * title, prompt and button text and show it over the owner. They return the box's text only when
 * confirm set DialogResult to true. On Loaded the box is focused with all its text selected, so
 * typing replaces the initial text.
 */
using System.Windows;
using DrareriaShared.UI.Controls;

namespace Dialogs
{
    /// <summary>
    /// 单行文本输入对话框（模态）。取消时返回 null。
    /// </summary>
    internal sealed partial class TextInputDialog : SelroNexDialogBase
    {
        private TextInputDialog(string title, string prompt, string confirmText, string initialText)
        {
            InitializeComponent();
            Title = title;
            titleBar.Title = title;
            promptText.Text = prompt;
            confirmButton.Content = confirmText;
            // A null initial text becomes empty.
            inputBox.Text = initialText ?? string.Empty;
            Loaded += Dialog_Loaded;
        }

        internal static string GetInput(Window owner, string initialText)
        {
            var dlg = new TextInputDialog("输入", "请输入内容：", "确定", initialText) { Owner = owner };
            if (!dlg.ShowDialog().GetValueOrDefault())
                return null;

            // The result may be an empty string; only a cancelled dialog gives null.
            return dlg.inputBox.Text;
        }

        internal static string GetInputWithFixedPrompt(Window owner)
        {
            var dlg = new TextInputDialog("输入", "请输入名称：", "确定", string.Empty) { Owner = owner };
            if (!dlg.ShowDialog().GetValueOrDefault())
                return null;

            return dlg.inputBox.Text;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirm accepts any text, including an empty box.
            DialogResult = true;
        }

        private void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
            inputBox.Focus();
            inputBox.SelectAll();
        }
    }
}
