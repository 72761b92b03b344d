/*
 * Shows a modal two-way choice. Prompt reads _result only when one of the buttons set DialogResult
 * to true. A close by any other route makes ShowDialog return false or null, which maps to None.
 */
using System.Windows;
using DrareriaShared.UI.Controls;

namespace Dialogs
{
    /// <summary>
    /// 二选一对话框（模态）。取消或直接关闭时返回 None。
    /// </summary>
    internal sealed partial class ChoiceDialog : SelroNexDialogBase
    {
        private ChoiceResult _result;

        private ChoiceDialog()
        {
            InitializeComponent();
        }

        internal static ChoiceResult Prompt(Window owner)
        {
            var dlg = new ChoiceDialog();
            if (owner != null)
                dlg.Owner = owner;

            if (dlg.ShowDialog().GetValueOrDefault())
                return dlg._result;

            return ChoiceResult.None;
        }

        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            _result = ChoiceResult.Primary;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void SecondaryButton_Click(object sender, RoutedEventArgs e)
        {
            _result = ChoiceResult.Secondary;
            DialogResult = true;
        }
    }
}
