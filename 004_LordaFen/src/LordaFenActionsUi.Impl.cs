/*
 * Static entry points that UI buttons call to run document actions against the connected host
 * application: exporting a desktop copy, undo and redo, version conversion, image tools,
 * navigation pages and a nesting check. Most handlers first get the service from
 * CdrServiceLocator, check that it is connected and report problems through short toasts parented
 * to the host window handle. Longer jobs are awaited or pushed to Task.Run from async void
 * handlers. Undo/redo and navigation calls go through two private wrappers that log failures with
 * LocalLogger instead of throwing.
 */
using System;
using System.IO;
using LordaFen;
using LordaFen.Common;
using LordaFen.Services;
using LordaFen.Services.ImageTools;
using LordaFen.Utils;
using LordaFen.Views;
using DrareriaInterface.Cdr;
using SilverUtil.FileNameUtil;
using SilverUtil.Logging;

/// <summary>
/// Hold 中「按钮 / UI 动作」的静态入口。
/// </summary>
internal static class ServiceCommands
{
    /// <summary>
    /// Builds a non-clashing .cdr path on the desktop from the sanitized document name. For
    /// example, if "Poster.cdr" and "Poster (1).cdr" already exist, it returns "Poster (2).cdr".
    /// </summary>
    private static string BuildDefaultExportFileName()
    {
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string safeName = FileNameSanitizer.Sanitize(
            DocumentInfoHelper.GetDocumentName(),
            FileNameCharPolicy.KeepUnicode,
            null);
        // An empty sanitized name would give a bare ".cdr" file, so a fixed fallback name is used
        // instead.
        if (string.IsNullOrEmpty(safeName)) safeName = "CoraCode";
        string path = Path.Combine(folder, safeName + ".cdr");
        // Numbering stops at 999. If every candidate up to "name (999).cdr" exists, that last
        // candidate is returned without a further existence check.
        for (int i = 1; File.Exists(path) && i < 1000; i++)
        {
            path = Path.Combine(folder, string.Format("{0} ({1}).cdr", safeName, i));
        }
        return path;
    }

    /// <summary>Saves a copy of the active document to the desktop.</summary>
    public static async void RunExportAsync()
    {
        ICdrService cdrService = CdrServiceLocator.Current;
        // The window handle is read before the connection check so the failure toast can still be
        // parented. A null service gives IntPtr.Zero.
        IntPtr hwnd = cdrService?.GetHostWindowHandle() ?? IntPtr.Zero;
        if (cdrService == null || !cdrService.IsConnected)
        {
            LocalLogger.Warn("Hold", "RunExportAsync skipped: not connected.", string.Empty, 0);
            ToastNotifier.ShowToast(hwnd, "未连接 Cdr", true, 2500);
            return;
        }

        string path = BuildDefaultExportFileName();
        // The save runs on a pool thread so the UI thread stays responsive while the document is
        // written.
        bool saved = await System.Threading.Tasks.Task.Run(() => cdrService.SaveDocumentAs(path));
        // On success the toast shows the saved path. Otherwise it shows a failure message, and the
        // error flag is the negation of the save result.
        ToastNotifier.ShowToast(hwnd, saved ? path : "导出失败", !saved, 3000);
    }

    /// <summary>撤销 CorelDRAW 中的上一步。</summary>
    public static void RunFirstCdrCheck()
    {
        // A false return from the action is only logged, not shown to the user.
        InvokeCdrAction("FirstCdrCheck", cdr => cdr.Undo());
    }

    /// <summary>重做 CorelDRAW 中撤销的一步。</summary>
    public static void RunSecondCdrCheck()
    {
        InvokeCdrAction("SecondCdrCheck", cdr => cdr.Redo());
    }

    /// <summary>
    /// 当前文档转为 CorelDRAW X4（14）版本，另存到原文件旁；先经过转换授权检查。
    /// </summary>
    public static async void ConvertDocumentAsync()
    {
        // RequireConnected performs the connection check here. A null result means there is
        // nothing to act on, so the method returns silently.
        ICdrService cdrService = CdrServiceLocator.RequireConnected();
        if (cdrService == null)
        {
            return;
        }
        IntPtr hwnd = cdrService.GetHostWindowHandle();
        string source = DocumentInfoHelper.GetDocumentFullPath();
        // Conversion needs a file on disk. An unsaved or moved document stops here with a prompt
        // to save first.
        if (string.IsNullOrEmpty(source) || !File.Exists(source))
        {
            ToastNotifier.ShowToast(hwnd, "请先保存当前文档", true, 2500);
            return;
        }
        // Any non-null result from the licence check is treated as a refusal, and its Message is
        // shown.
        DrareriaCdrConvert.Convert.ConvertResult refusal = await LicenseChecker.CheckLicenseAsync();
        ICdrVersionConverter converter = AttachBridge.Services?.Convert;
        if (refusal != null || converter == null)
        {
            ToastNotifier.ShowToast(hwnd, refusal != null ? refusal.Message : "版本转换服务不可用", true, 3000);
            return;
        }
        const int targetVersion = 14;
        // The output goes next to the source with a version suffix: "logo.cdr" in the same folder
        // becomes "logo-v14.cdr".
        string target = Path.Combine(Path.GetDirectoryName(source), Path.GetFileNameWithoutExtension(source) + "-v" + targetVersion + ".cdr");
        // Conversion runs off the UI thread. A null result counts as a failure below.
        DrareriaCdrConvert.Convert.ConvertResult result = await System.Threading.Tasks.Task.Run(() => converter.Convert(source, target, targetVersion));
        bool converted = result != null && result.Status == DrareriaCdrConvert.Convert.ConvertStatus.Converted;
        // Success shows the converter's DstPath if it set one, otherwise the computed target.
        // Failure prefers the converter's own message.
        ToastNotifier.ShowToast(hwnd, converted ? (result.DstPath ?? target) : (result?.Message ?? "转换失败"), !converted, 3000);
        if (converted)
        {
            ExplorerUtil.RevealInExplorer(result.DstPath ?? target);
        }
    }

    public static void RunFirstNavigationAction()
    {
        InvokeNavigationAction("OpenCdrConvert", navigation => navigation.OpenCdrConvert());
    }

    public static void RunSecondNavigationAction()
    {
        InvokeNavigationAction("OpenThumbnailRepair", navigation => navigation.OpenThumbnailRepair());
    }

    /// <summary>擦图片专家。</summary>
    public static async void RunEraseRegionAsync()
    {
        ICdrService cdrService = CdrServiceLocator.Current;
        if (cdrService == null || !cdrService.IsConnected)
        {
            IntPtr hwnd = cdrService?.GetHostWindowHandle() ?? IntPtr.Zero;
            LocalLogger.Warn("Hold", "RunEraseRegionAsync skipped: not connected.", string.Empty, 0);
            ToastNotifier.ShowToast(hwnd, "未连接 Cdr", true, 2500);
            return;
        }

        await EraseRegionSubmit.SubmitFromSelectionAsync(cdrService, cdrService.GetHostWindowHandle(), isPro: false);
    }

    /// <summary>图片拆分 PNG。</summary>
    public static async void RunBreakPngAsync()
    {
        ICdrService cdrService = CdrServiceLocator.Current;
        if (cdrService == null || !cdrService.IsConnected)
        {
            IntPtr hwnd = cdrService?.GetHostWindowHandle() ?? IntPtr.Zero;
            LocalLogger.Warn("Hold", "PortraitPngBreakupAction skipped: not connected.", string.Empty, 0);
            ToastNotifier.ShowToast(hwnd, "未连接 Cdr", true, 2500);
            return;
        }

        await BreakPngSubmit.RunAsync(cdrService, cdrService.GetHostWindowHandle());
    }

    /// <summary>创意板。</summary>
    public static void OpenCanvasBoard()
    {
        // Both null-conditional hops make this a silent no-op when services or navigation are
        // unavailable. Nothing is logged.
        AttachBridge.Services?.Navigation?.OpenCanvasBoard();
    }

    public static async void RunWatermarkRemoveAsync()
    {
        ICdrService cdrService = CdrServiceLocator.Current;
        if (cdrService == null || !cdrService.IsConnected)
        {
            IntPtr hwnd = cdrService?.GetHostWindowHandle() ?? IntPtr.Zero;
            LocalLogger.Warn("Hold", "RunWatermarkRemoveAsync skipped: not connected.", string.Empty, 0);
            ToastNotifier.ShowToast(hwnd, "未连接 Cdr", true, 2500);
            return;
        }

        await WatermarkRemoveSubmit.SubmitFromSelectionAsync(cdrService, cdrService.GetHostWindowHandle());
    }

    /// <summary>图片矢量化专家。</summary>
    public static async void RunVectorizeProAsync()
    {
        ICdrService cdrService = CdrServiceLocator.Current;
        if (cdrService == null || !cdrService.IsConnected)
        {
            IntPtr hwnd = cdrService?.GetHostWindowHandle() ?? IntPtr.Zero;
            LocalLogger.Warn("Hold", "RunVectorizeProAsync skipped: not connected.", string.Empty, 0);
            ToastNotifier.ShowToast(hwnd, "未连接 Cdr", true, 2500);
            return;
        }

        await VectorizeProSubmit.SubmitFromSelectionAsync(cdrService, cdrService.GetHostWindowHandle());
    }

    /// <summary>Nesting 命令。</summary>
    public static void ShowNestingStatus()
    {
        var cdrService = CdrServiceLocator.Current;
        IntPtr hwnd = cdrService?.GetHostWindowHandle() ?? IntPtr.Zero;
        if (cdrService == null || !cdrService.IsConnected)
        {
            ToastNotifier.ShowToast(hwnd, "未连接 Cdr", true, 2500);
            return;
        }

        try
        {
            // Null arguments and zeros are passed through as given. Both a null result and the
            // ERR_NOT_SINGLE_BITMAP code show the same hint, and any other string shows nothing.
            string r = cdrService.EcutNesting(null, 0, 0);
            if (r == null)
            {
                ToastNotifier.ShowToast(hwnd, "请选中单个位图后再试", true, 3000);
            }
            else if (r == "ERR_NOT_SINGLE_BITMAP")
            {
                ToastNotifier.ShowToast(hwnd, "请选中单个位图后再试", true, 3000);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the call are surfaced to the user as the raw exception message.
            ToastNotifier.ShowToast(hwnd, ex.Message, true, 3000);
        }
    }

    /// <summary>对比窗口。</summary>
    public static void ShowImageCompare()
    {
        ImageCompareWindow.ShowOrActivate();
    }

    /// <summary>
    /// Runs a bool-returning service action by name. It checks only that the service is non-null,
    /// not IsConnected. Any exception, including one from the locator or the action, is logged with
    /// the action name rather than propagated.
    /// </summary>
    private static void InvokeCdrAction(string actionName, Func<ICdrService, bool> action)
    {
        try
        {
            ICdrService cdrService = CdrServiceLocator.Current;
            if (cdrService == null)
            {
                LocalLogger.Warn("Hold", actionName + " skipped: cdrService is null.", string.Empty, 0);
                return;
            }

            if (!action(cdrService))
            {
                LocalLogger.Warn("Hold", actionName + " returned false.", string.Empty, 0);
            }
        }
        catch (Exception ex)
        {
            LocalLogger.Warn("Hold", string.Format("{0} error: {1}", actionName, ex), string.Empty, 0);
        }
    }

    private static void InvokeNavigationAction(string actionName, Action<IDrareriaNavigation> action)
    {
        // The null check sits outside the try, so only exceptions thrown by the navigation action
        // itself are caught and logged.
        IDrareriaNavigation navigation = AttachBridge.Services?.Navigation;
        if (navigation == null)
        {
            LocalLogger.Warn("Hold", actionName + " skipped: navigation is null.", string.Empty, 0);
            return;
        }

        try
        {
            action(navigation);
        }
        catch (Exception ex)
        {
            LocalLogger.Warn("Hold", string.Format("{0} error: {1}", actionName, ex), string.Empty, 0);
        }
    }
}
