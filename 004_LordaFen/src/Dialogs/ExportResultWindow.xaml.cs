/*
 * Shows export results in a non-modal dialog bound to an ExportResultViewModel, and turns the view
 * model's folder and reveal requests into Explorer actions. Open builds the window, attaches it to
 * the owner or places it by default, subscribes both request events, then shows it. The folder
 * path is fixed at construction and is shared by the button and the view model's folder request.
 * Closing is gated by the view model's CanClose flag.
 */
using System.ComponentModel;
using System.Windows;
using LordaFen.Utils;
using LordaFen.ViewModels.ToolUnits;
using DrareriaShared.UI.Controls;

namespace Dialogs
{
    /// <summary>
    /// 出图反馈窗口：呈现导出结果，支持打开出图文件夹与在资源管理器中定位产物文件。
    /// 能否关闭由 ViewModel 的 CanClose 决定，不可关闭时交由取消命令处理。
    /// </summary>
    internal sealed partial class ExportResultWindow : SelroNexDialogBase
    {
        private ExportResultViewModel _viewModel;
        private readonly string _folderPath;

        internal ExportResultWindow(ExportResultViewModel viewModel, string folderPath)
        {
            InitializeComponent();
            SetExportResult(viewModel);
            _folderPath = folderPath;
            DataContext = viewModel;
        }

        internal ExportResultViewModel GetExportResult() => _viewModel;

        private void SetExportResult(ExportResultViewModel value) => _viewModel = value;

        /// <summary>
        /// 打开"出图反馈"窗口：有 Owner 时挂到 Owner 上，否则按默认位置摆放；
        /// 订阅打开文件夹与定位文件请求后非模态显示。
        /// </summary>
        internal static ExportResultWindow Open(Window owner, ExportResultViewModel vm, string folderPath)
        {
            var window = new ExportResultWindow(vm, folderPath);
            if (owner != null)
                window.Owner = owner;
            else
                WindowPlacement.PlaceWindow(window, true);

            // 浏览请求：打开出图文件夹
            vm.OpenFolderRequested += () => TryOpenFolder(window, vm);
            // 预览请求：在资源管理器中定位到具体产物文件；路径为文件夹时直接打开
            vm.RevealRequested += path =>
            {
                // The file check runs first, so a file path is revealed in Explorer while a
                // directory path is opened. A blank or missing path does nothing, and any
                // exception is swallowed.
                try
                {
                    if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
                        ExplorerUtil.RevealInExplorer(path);
                    else if (!string.IsNullOrWhiteSpace(path) && System.IO.Directory.Exists(path))
                        ExplorerUtil.OpenFolder(path);
                }
                catch { /* 无法打开则静默 */ }
            };

            // Show is non-modal, so Open returns at once with the live window.
            window.Show();
            return window;
        }

        /// <summary>
        /// "打开出图文件夹"：窗口记录的出图文件夹存在即打开。
        /// </summary>
        private static void TryOpenFolder(ExportResultWindow window, ExportResultViewModel vm)
        {
            try
            {
                if (System.IO.Directory.Exists(window._folderPath))
                    ExplorerUtil.OpenFolder(window._folderPath);
            }
            catch { /* 无法打开则静默 */ }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            TryOpenFolder(this, GetExportResult());
        }

        /// <summary>
        /// 关闭拦截：ViewModel 不允许关闭时把关闭请求 Cancel 下来，交由取消命令处理。
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // While CanClose is false, the close is cancelled and CancelCommand runs instead. A
            // null view model lets the window close normally.
            if (GetExportResult() != null && !GetExportResult().CanClose)
            {
                e.Cancel = true;
                GetExportResult().CancelCommand.Execute(null);
                return;
            }

            base.OnClosing(e);
        }
    }
}
