/*
 * Modal tag picker. SelectItems places the dialog next to the owner and reads the checked items
 * from the view model only when the dialog result is true; otherwise it returns null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DrareriaShared.UI.Controls;

namespace Dialogs
{
    /// <summary>
    /// 标签选择弹窗：勾选扫描到的标签后确认，返回勾选项；取消返回 null。
    /// </summary>
    internal sealed partial class ItemPickerDialog : SelroNexDialogBase
    {
        private readonly TagSelectionViewModel _viewModel;

        private ItemPickerDialog(TagSelectionViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        internal static List<ScanTagItem> SelectItems(Window owner, TagSelectionViewModel viewModel)
        {
            var dialog = new ItemPickerDialog(viewModel);
            WindowPlacement.PlaceWindowRelativeTo(dialog, owner);
            if (dialog.ShowDialog() != true)
                return null;
            return dialog._viewModel.GetCheckedItems();
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // While CanAdd is false, the click is ignored and the dialog stays open.
            if (!_viewModel.CanAdd)
                return;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// 全选 / 全不选：已全部勾选时取消全部，否则全部勾选。
        /// </summary>
        private void ToggleAllButton_Click(object sender, RoutedEventArgs e)
        {
            // With three items, two of them checked, All is false, so SetAllChecked(true) checks
            // all three; a second press unchecks them. An empty list gives All true, so it
            // unchecks.
            _viewModel.SetAllChecked(!_viewModel.Items.All(item => item.IsChecked));
        }
    }
}
