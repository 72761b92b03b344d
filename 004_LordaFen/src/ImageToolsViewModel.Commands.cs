using System;
using System.IO;
using System.Threading.Tasks;
using DrareriaInterface.Cdr;
using LordaFen;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Services;
using LordaFen.Services.CanvasBoard;
using LordaFen.Services.ImageTools;
using LordaFen.Utils;
using Microsoft.Win32;
using SilverUtil.Logging;

/// <summary>
/// The image tools page's command handlers: each tool works on the bitmap selected in CorelDRAW
/// and places or reports its result; and the HTTP download/upload check of the bridge.
/// </summary>
internal sealed partial class ImageToolsViewModel
{
    private const string LogCategory = "ImageTools";

    /// <summary>The contour offset trace tool shown on this page.</summary>
    public ContourTraceViewModel ContourTrace { get; } = new ContourTraceViewModel();

    /// <summary>智能抠图（云端）：结果置于原图之上。</summary>
    private async void OnImageCutout()
    {
        ICdrService service = CdrServiceLocator.RequireConnected();
        if (service == null) return;
        IntPtr hwnd = service.GetHostWindowHandle();
        IDrareriaSessionProvider session = AttachBridge.Services?.Session;
        if (SmartCutoutSubmit.IsLoginRequired(session != null && session.HasActiveSession))
        {
            ToastNotifier.ShowToast(hwnd, SmartCutoutSubmit.LoginRequiredMessage, true, 3000);
            return;
        }
        string source = SelectedBitmapExport.Export(service, true, ".png", CutoutUnitPolicy.ExportMaxEdgePixels, out var shapes, out var reason);
        if (source == null)
        {
            ToastNotifier.ShowToast(hwnd, reason, true, 3000);
            return;
        }
        await RunAndPlaceAsync(service, hwnd, CutoutUnitPolicy.SmartTitle, () => SmartCutoutSubmit.RequestResult(source), shapes);
    }

    /// <summary>拆分透明素材包。</summary>
    private async void OnImageBreakPngElement()
    {
        ICdrService service = CdrServiceLocator.RequireConnected();
        if (service == null) return;
        await BreakPngSubmit.RunAsync(service, service.GetHostWindowHandle());
    }

    /// <summary>素材提取：本地抠除纯色背景。</summary>
    private async void OnMaterialExtraction()
    {
        ICdrService service = CdrServiceLocator.RequireConnected();
        if (service == null) return;
        IntPtr hwnd = service.GetHostWindowHandle();
        string source = SelectedBitmapExport.Export(service, true, ".png", CutoutUnitPolicy.ExportMaxEdgePixels, out var shapes, out var reason);
        if (source == null)
        {
            ToastNotifier.ShowToast(hwnd, reason, true, 3000);
            return;
        }
        await RunAndPlaceAsync(service, hwnd, CutoutUnitPolicy.SolidTitle, () => CutSolidBackground(source), shapes);
    }

    /// <summary>Removes the solid background of the image file and writes the result as a new PNG.</summary>
    private static string CutSolidBackground(string sourcePath)
    {
        byte[] bgra = PngBgra.Load(sourcePath, out int width, out int height, out double dpiX, out double dpiY);
        SolidBackgroundCutout.Cut(bgra, width, height, CutoutUnitPolicy.Similarity, CutoutUnitPolicy.Blend,
            CutoutUnitPolicy.FeatherBandRadius, CutoutUnitPolicy.EatInnerHolesByDefault);
        string resultPath = Path.Combine(Path.GetDirectoryName(sourcePath), Path.GetFileNameWithoutExtension(sourcePath) + "-cutout.png");
        PngBgra.Save(bgra, width, height, dpiX, dpiY, resultPath);
        return resultPath;
    }

    /// <summary>Runs a tool off the UI thread and places its result file over the selection.</summary>
    private static async Task RunAndPlaceAsync(ICdrService service, IntPtr hwnd, string title, Func<string> run, System.Collections.Generic.List<DrareriaInterface.Cdr.Models.CdrShapeInfo> shapes)
    {
        BusyIndicator.Show(hwnd, title + "处理中…");
        try
        {
            string resultPath = await Task.Run(run);
            bool imported = await Task.Run(() => service.ImportFile(resultPath, SelectedBitmapExport.PlacementOf(shapes)));
            ToastNotifier.ShowToast(hwnd, imported ? title + "完成" : title + "完成，置入 CorelDRAW 失败", !imported, 3000);
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(LogCategory, title + " failed: " + ex.Message);
            ToastNotifier.ShowToast(hwnd, (ex is AggregateException && ex.InnerException != null ? ex.InnerException : ex).Message, true, 3500);
        }
        finally
        {
            BusyIndicator.Hide();
        }
    }

    /// <summary>图片增强 A / B：选中位图经编辑服务处理，结果放在原图右侧。</summary>
    private void OnImageEnhanceA()
    {
        RunAiEdit(0);
    }

    private void OnImageEnhanceB()
    {
        RunAiEdit(1);
    }

    private async void RunAiEdit(int mode)
    {
        Corel.Interop.VGCore.IVGApplication application = AttachBridge.CdrApplication ?? cdrApplication;
        IntPtr hwnd = AttachBridge.HostWindowHandle;
        if (application == null)
        {
            // In the shell: through the bridge; the result at the original's size, to its right.
            ICdrService service = CdrServiceLocator.RequireConnected();
            if (service == null) return;
            hwnd = service.GetHostWindowHandle();
            string source = SelectedBitmapExport.Export(service, true, ".jpg", service.GetBitmapPixelInfo()?.PixelWidth ?? 4096, out var shapes, out var reason);
            if (source == null)
            {
                ToastNotifier.ShowToast(hwnd, reason, true, 3000);
                return;
            }
            shapes[0].LeftX += shapes[0].Width;
            await RunAndPlaceAsync(service, hwnd, "图片增强", () => ShapeAiEditor.RequestAiEdit(mode, source), shapes);
            return;
        }
        try
        {
            ShapeAiEditor.ApplyAiEditToSelection(mode, application);
        }
        catch (Exception ex)
        {
            ToastNotifier.ShowToast(hwnd, ex.Message, true, 3500);
        }
    }

    /// <summary>火山引擎放大：按放大规则提交，结果在任务中心。</summary>
    private async void OnImageUpscaleByVolcengine()
    {
        ICdrService service = CdrServiceLocator.RequireConnected();
        if (service == null) return;
        IntPtr hwnd = service.GetHostWindowHandle();
        int scale = ImageUpscaleUnitPolicy.DefaultScale;
        string source = SelectedBitmapExport.Export(service, true, ".png",
            ImageUpscaleUnitPolicy.ExportMaxEdgePixelsFor(ImageUpscaleUnitPolicy.ModeText, scale), out _, out var reason);
        if (source == null)
        {
            ToastNotifier.ShowToast(hwnd, reason, true, 3000);
            return;
        }
        BusyIndicator.Show(hwnd, "放大任务提交中…");
        try
        {
            byte[] bytes = File.ReadAllBytes(source);
            ReservedMarker2.TryReadImageSize(source, out int width, out int height);
            if (ImageUpscaleUnitPolicy.IsSourceTooSmall(width, height))
            {
                ToastNotifier.ShowToast(hwnd, "图片过小（" + ImageUpscaleUnitPolicy.FormatPixelSize(width, height) + "），无法放大", true, 3000);
                return;
            }
            EditRequest request = ImageUpscaleUnitPolicy.BuildSubmitRequest(bytes, source, width, height, scale);
            EditResult result = await new EditSubmitter(PngConverter.ToPng, LogCategory).SubmitAsync(request, OperationCatalog.Find(OperationCatalog.Upscale));
            ReportTask(hwnd, result.TaskId);
        }
        catch (Exception ex)
        {
            ToastNotifier.ShowToast(hwnd, ex.Message, true, 3500);
        }
        finally
        {
            BusyIndicator.Hide();
        }
    }

    /// <summary>火山引擎超分（Pro，RecoveryImage）：上传后提交，结果在任务中心。</summary>
    private async void OnImageEnhanceByVolcengine()
    {
        ICdrService service = CdrServiceLocator.RequireConnected();
        if (service == null) return;
        IntPtr hwnd = service.GetHostWindowHandle();
        int mode = ImageUpscaleUnitPolicy.DefaultMode;
        int scale = ImageUpscaleUnitPolicy.DefaultScale;
        string source = SelectedBitmapExport.Export(service, true, ".png", ImageUpscaleUnitPolicy.ExportMaxEdgePixelsFor(mode, scale), out _, out var reason);
        if (source == null)
        {
            ToastNotifier.ShowToast(hwnd, reason, true, 3000);
            return;
        }
        BusyIndicator.Show(hwnd, "超分任务提交中…");
        try
        {
            string imageUrl = await TempFileUploader.UploadAsync(source, LogCategory, null, null);
            string taskId = await ProxyJsonClient.SendRequestAsync(ImageUpscaleUnitPolicy.RecoveryImageFunctionName,
                ImageUpscaleUnitPolicy.BuildRecoveryImageParams(imageUrl, scale, mode), 15000, null);
            ReportTask(hwnd, taskId);
        }
        catch (Exception ex)
        {
            ToastNotifier.ShowToast(hwnd, ex.Message, true, 3500);
        }
        finally
        {
            BusyIndicator.Hide();
        }
    }

    private static void ReportTask(IntPtr hwnd, string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            ToastNotifier.ShowToast(hwnd, "提交失败：没有任务号", true, 3000);
            return;
        }
        ToolboxMessenger.Current.Send(new ValueHolder(taskId));
        ToastNotifier.ShowToast(hwnd, "任务已提交，可在任务中心查看结果", false, 3000);
    }

    /// <summary>擦除区域窗口。</summary>
    private async void OnOpenEraseRegionWindow()
    {
        ICdrService service = CdrServiceLocator.RequireConnected();
        if (service == null) return;
        await EraseRegionSubmit.SubmitFromSelectionAsync(service, service.GetHostWindowHandle(), false);
    }

    /// <summary>框选重绘窗口（擦除窗口的重绘模式）。</summary>
    private async void OnOpenInpaintRegionWindow()
    {
        ICdrService service = CdrServiceLocator.RequireConnected();
        if (service == null) return;
        await EraseRegionSubmit.SubmitFromSelectionAsync(service, service.GetHostWindowHandle(), true);
    }

    /// <summary>PicWish 文字水印去除。</summary>
    private async void OnPicWishPhotoEnhancerText()
    {
        ICdrService service = CdrServiceLocator.RequireConnected();
        if (service == null) return;
        await WatermarkRemoveSubmit.SubmitFromSelectionAsync(service, service.GetHostWindowHandle());
    }

    private bool CanStartHttpDownload()
    {
        return !IsHttpDownloadInProgress && !string.IsNullOrWhiteSpace(HttpDownloadUrl);
    }

    private bool CanStartHttpUpload()
    {
        return !IsHttpUploadInProgress && !string.IsNullOrWhiteSpace(HttpUploadUrl);
    }

    /// <summary>Downloads HttpDownloadUrl through the bridge into the temp folder; progress comes
    /// from the bridge's download notifications.</summary>
    private async void StartHttpDownload()
    {
        IDrareriaHttpClient http = AttachBridge.Services?.Http;
        if (http == null)
        {
            HttpDownloadStatus = "基座未注入";
            return;
        }
        currentDownloadId = Guid.NewGuid().ToString("N");
        lastDownloadBytesReceived = 0;
        hasDownloadProgress = false;
        HttpDownloadProgress = 0;
        HttpDownloadSavedPath = null;
        HttpDownloadStatus = "下载中…";
        IsHttpDownloadInProgress = true;
        try
        {
            string folder = Path.Combine(Path.GetTempPath(), "LordaFen", "Downloads");
            Directory.CreateDirectory(folder);
            HttpDownloadBridgeResponse response = await http.DownloadHttpFileAsync(new HttpDownloadBridgeRequest
            {
                DownloadId = currentDownloadId,
                Url = HttpDownloadUrl,
                SaveDirectory = folder,
                OverwriteExisting = true,
                TimeoutMilliseconds = 600000
            }, 600000);
            if (response != null && response.Success)
            {
                HttpDownloadProgress = 100;
                HttpDownloadSavedPath = response.SavedFilePath;
                HttpDownloadStatus = "下载完成：" + response.FileSizeBytes + " bytes";
            }
            else
            {
                HttpDownloadStatus = "下载失败：" + (response?.ErrorMessage ?? "无响应");
            }
        }
        catch (Exception ex)
        {
            HttpDownloadStatus = "下载失败：" + ex.Message;
        }
        finally
        {
            IsHttpDownloadInProgress = false;
        }
    }

    /// <summary>Uploads a picked file to HttpUploadUrl through the bridge (multipart).</summary>
    private async void StartHttpUpload()
    {
        IDrareriaHttpClient http = AttachBridge.Services?.Http;
        if (http == null)
        {
            HttpUploadStatus = "基座未注入";
            return;
        }
        var dialog = new OpenFileDialog { Title = "选择要上传的文件" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        HttpUploadSelectedFile = dialog.FileName;
        currentUploadId = Guid.NewGuid().ToString("N");
        HttpUploadProgress = 0;
        HttpUploadLastResponse = null;
        HttpUploadStatus = "上传中…";
        IsHttpUploadInProgress = true;
        try
        {
            HttpUploadBridgeResponse response = await http.UploadHttpFileAsync(new HttpUploadBridgeRequest
            {
                UploadId = currentUploadId,
                Url = HttpUploadUrl,
                FilePath = HttpUploadSelectedFile,
                Method = "POST",
                UseMultipart = true,
                FileFieldName = "file",
                TimeoutMilliseconds = 600000
            }, 600000);
            HttpUploadLastResponse = response?.ResponseBody;
            if (response != null && response.Success)
            {
                HttpUploadProgress = 100;
                HttpUploadStatus = "上传完成：HTTP " + response.StatusCode + "，" + response.BytesSent + " bytes";
            }
            else
            {
                HttpUploadStatus = "上传失败：" + (response?.ErrorMessage ?? "无响应");
            }
        }
        catch (Exception ex)
        {
            HttpUploadStatus = "上传失败：" + ex.Message;
        }
        finally
        {
            IsHttpUploadInProgress = false;
        }
    }

    private void AttachDownloadBridge()
    {
        IDrareriaHttpClient http = AttachBridge.Services?.Http;
        if (downloadFlag || http == null)
        {
            return;
        }
        http.DownloadProgressChanged += OnDownloadProgressChanged;
        downloadFlag = true;
    }

    private void DetachDownloadBridge()
    {
        IDrareriaHttpClient http = AttachBridge.Services?.Http;
        if (!downloadFlag || http == null)
        {
            return;
        }
        http.DownloadProgressChanged -= OnDownloadProgressChanged;
        downloadFlag = false;
    }

    /// <summary>The bridge reports uploads only in their reply, so attaching only marks the page
    /// as listening for it.</summary>
    private void AttachUploadBridge()
    {
        uploadFlag = true;
    }

    private void DetachUploadBridge()
    {
        uploadFlag = false;
    }

    /// <summary>Progress of this page's own download only; raised on the bridge's thread.</summary>
    private void OnDownloadProgressChanged(object sender, HttpDownloadNotificationEventArgs e)
    {
        HttpDownloadNotification notification = e.Notification;
        if (!string.Equals(notification.DownloadId, currentDownloadId, StringComparison.Ordinal))
        {
            return;
        }
        dispatcher.BeginInvoke(new Action(() =>
        {
            lastDownloadBytesReceived = notification.BytesReceived;
            if (notification.ProgressPercentage.HasValue)
            {
                hasDownloadProgress = true;
                HttpDownloadProgress = notification.ProgressPercentage.Value;
            }
            HttpDownloadStatus = hasDownloadProgress
                ? string.Format("下载中… {0:0.#}%", HttpDownloadProgress)
                : "下载中… " + lastDownloadBytesReceived + " bytes";
        }));
    }
}
