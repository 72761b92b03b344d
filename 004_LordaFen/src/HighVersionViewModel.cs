using System;
using GalaSoft.MvvmLight;
using Microsoft.Win32;
using LordaFen.Common;
using GalaSoft.MvvmLight.Command;

/// <summary>
/// 高版本CDR保存视图模型
/// </summary>
internal sealed partial class HighVersionViewModel : ViewModelBase
{
    public RelayCommand OpenHighVersionCommand { get; private set; }
    public RelayCommand OpenHighVersionFromClipboardCommand { get; private set; }

    public HighVersionViewModel()
    {
        OpenHighVersionCommand = new RelayCommand(OpenHighVersion);
        OpenHighVersionFromClipboardCommand = new RelayCommand(OpenHighVersionFromClipboard);
    }

    /// <summary>
    /// Only the first .cdr entry in the clipboard file-drop list is passed on, and the rest are
    /// ignored. Any exception while reading the clipboard becomes a failure toast instead of
    /// propagating.
    /// </summary>
    private void OpenHighVersionFromClipboard()
    {
        try
        {
            var fileDrop = System.Windows.Clipboard.GetFileDropList();
            if (fileDrop != null && fileDrop.Count > 0)
            {
                foreach (string path in fileDrop)
                {
                    if (path.EndsWith(".cdr", StringComparison.OrdinalIgnoreCase))
                    {
                        OpenFileAsync(path);
                        return;
                    }
                }
            }
            // Reached when the drop list is null, empty or holds no path ending in .cdr
            // (case-insensitive).
            ToastNotifier.ShowToast(CdrServiceLocator.GetCurrentHostHandle(), "剪贴板中没有找到CDR文件", true, 2000);
        }
        catch
        {
            ToastNotifier.ShowToast(CdrServiceLocator.GetCurrentHostHandle(), "读取剪贴板失败", true, 2000);
        }
    }

    private void OpenHighVersion()
    {
        OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.Title = "选择CDR文件";
        openFileDialog.Filter = "CDR文件 (*.cdr)|*.cdr";
        // Cancelling or closing the dialog gives false or null, and GetValueOrDefault treats both
        // as no selection.
        if (!openFileDialog.ShowDialog().GetValueOrDefault())
            return;

        // 对选择的文件执行与拖拽相同的逻辑
        OpenFileAsync(openFileDialog.FileName);
    }
}
