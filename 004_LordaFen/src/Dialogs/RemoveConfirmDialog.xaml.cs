using System.Windows;
using DrareriaShared.UI.Controls;

namespace Dialogs
{
    /// <summary>
    /// 提交报价 / 追加到订单的确认弹窗：核对各行数量与备注、移除行、查找订单、选择是否上传源文件。
    /// 结果写在 DesignSubmitViewModel.Result，确认或取消后窗口关闭。
    /// </summary>
    internal sealed partial class RemoveConfirmDialog : SelroNexDialogBase
    {
        private RemoveConfirmDialog(DesignSubmitViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // The view model closes the window through CloseAction after either confirm or cancel.
            viewModel.CloseAction = Close;
        }

        internal static void Show(Window owner, DesignSubmitViewModel viewModel)
        {
            var dialog = new RemoveConfirmDialog(viewModel);
            // The window is placed relative to the owner before the blocking modal loop starts.
            WindowPlacement.PlaceWindowRelativeTo(dialog, owner);
            dialog.ShowDialog();
        }
    }
}
