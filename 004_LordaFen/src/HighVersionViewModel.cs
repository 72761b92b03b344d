/*
 * Lets the user open a CorelDRAW file saved by a newer version, picked from a file dialog or from
 * the clipboard's file-drop list. Both routes end in OpenFileAsync, which checks the conversion
 * licence, finds the running CorelDRAW's major version, converts the file into a temp copy for
 * that version on a worker thread and opens the copy. Each checked failure along the way ends in a
 * toast over the host window.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DrareriaCdrConvert.Convert;
using DrareriaInterface.Cdr;
using LordaFen;
using LordaFen.Services;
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

    private void OpenHighVersionFromClipboard()
    {
        try
        {
            var fileDrop = System.Windows.Clipboard.GetFileDropList();
            if (fileDrop != null && fileDrop.Count > 0)
            {
                // Only the first path ending in .cdr, compared case-insensitively so "A.CDR"
                // matches, is opened; other entries are ignored, and a list with no such path
                // falls through to the not-found toast.
                foreach (string path in fileDrop)
                {
                    if (path.EndsWith(".cdr", StringComparison.OrdinalIgnoreCase))
                    {
                        OpenFileAsync(path);
                        return;
                    }
                }
            }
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
        if (!openFileDialog.ShowDialog().GetValueOrDefault())
            return;

        // 对选择的文件执行与拖拽相同的逻辑
        OpenFileAsync(openFileDialog.FileName);
    }

    /// <summary>
    /// Opens a file saved by a newer CorelDRAW: after the conversion licence check, the file is
    /// converted to the running CorelDRAW's version in a temp copy, which is then opened.
    /// </summary>
    private async void OpenFileAsync(string path)
    {
        IntPtr host = CdrServiceLocator.GetCurrentHostHandle();
        // A non-null result means the licence was refused; its own message is shown, or the
        // default text for its Kind when that message is empty.
        ConvertResult refusal = await LicenseChecker.CheckLicenseAsync();
        if (refusal != null)
        {
            ToastNotifier.ShowToast(host, string.IsNullOrEmpty(refusal.Message) ? ConvertResult.DefaultMessage(refusal.Kind) : refusal.Message, true, 3000);
            return;
        }
        ICdrVersionConverter converter = AttachBridge.Services?.Convert;
        var app = AttachBridge.CdrApplication;
        // The in-process application object supplies the version when present; only without it is
        // the connected service asked, otherwise cdr stays null and the service branch is skipped.
        ICdrService cdr = app == null ? CdrServiceLocator.Connected : null;
        int version = app != null ? app.VersionMajor : 0;
        if (cdr != null)
        {
            // Only the major part is kept, e.g. "24.5" gives 24. A null or non-numeric string
            // makes TryParse write 0 into version, which the next check rejects.
            int.TryParse((await Task.Run(() => cdr.GetCdrVersion()))?.Split('.')[0], out version);
        }
        if (converter == null || version <= 0)
        {
            ToastNotifier.ShowToast(host, "版本转换服务不可用", true, 2500);
            return;
        }
        // For "D:\art\logo.cdr" and version 24 the target is "logo-v24.cdr" in the temp folder, so
        // the same source name and version always map to the same path.
        string target = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(path) + "-v" + version + ".cdr");
        ConvertResult result;
        try
        {
            result = await Task.Run(() => converter.Convert(path, target, version));
        }
        catch (Exception ex)
        {
            ToastNotifier.ShowToast(host, "转换失败：" + ex.Message, true, 3000);
            return;
        }
        if (result == null || result.Status != ConvertStatus.Converted)
        {
            // With no result at all, the text falls back to the default message for
            // RefusalKind.Unexpected.
            ToastNotifier.ShowToast(host, result == null || string.IsNullOrEmpty(result.Message) ? ConvertResult.DefaultMessage(result?.Kind ?? RefusalKind.Unexpected) : result.Message, true, 3000);
            return;
        }
        try
        {
            // A DstPath reported by the converter wins over the requested target. Opening takes
            // the same route as the version lookup: the application object directly, or the
            // service on a worker thread.
            string opened = string.IsNullOrEmpty(result.DstPath) ? target : result.DstPath;
            if (app != null)
            {
                app.OpenDocument(opened);
            }
            else
            {
                await Task.Run(() => cdr.OpenDocument(opened));
            }
        }
        catch (Exception ex)
        {
            ToastNotifier.ShowToast(host, "打开文件失败：" + ex.Message, true, 3000);
        }
    }
}
