using System;
using System.Threading.Tasks;
using DrareriaInterface.Cdr;
using LordaFen.Common;
using Newtonsoft.Json.Linq;

namespace LordaFen.Services.ImageTools;

public static partial class VectorizeProSubmit
{
    /// <summary>data.temp_file_id of the upload reply.</summary>
    public static string ReadTempFileId(JObject response)
    {
        // A missing reply, a missing token or a blank id all throw, so the caller never gets an
        // empty id.
        string id = response?.SelectToken("data.temp_file_id")?.ToString();
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new Exception("上传结果缺少 temp_file_id");
        }
        return id;
    }

    /// <summary>data.task_id of the submit reply.</summary>
    public static string ReadSubmitTaskId(JObject response)
    {
        string id = response?.SelectToken("data.task_id")?.ToString();
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new Exception(Vocabulary.no_task_id_submit_response);
        }
        return id;
    }

    /// <summary>
    /// Vectorizes the selection: the selection goes up as a JPEG of at most MaxExportEdgePixels,
    /// and the task is followed in the task centre.
    /// </summary>
    public static async Task SubmitFromSelectionAsync(ICdrService cdrService, IntPtr hwnd)
    {
        // false means any selection is accepted, not only a single bitmap, and it is exported as
        // JPEG.
        string imagePath = SelectedBitmapExport.Export(cdrService, false, ".jpg", MaxExportEdgePixels, out _, out var reason);
        if (imagePath == null)
        {
            ToastNotifier.ShowToast(hwnd, reason, true, 3000);
            return;
        }
        BusyIndicator.Show(hwnd, "矢量化任务提交中…");
        try
        {
            // Upload and submit run together on a worker thread. If either fails, the exception
            // reaches the toast below.
            string taskId = await Task.Run(() => SubmitConvertToVectorTask(UploadImageAndGetTempFileId(imagePath, LogCategory)));
            // The task id is sent only after a successful submit.
            ToolboxMessenger.Current.Send(new ValueHolder(taskId));
            ToastNotifier.ShowToast(hwnd, "矢量化任务已提交，可在任务中心查看结果", false, 3000);
        }
        catch (Exception ex)
        {
            ToastNotifier.ShowToast(hwnd, ex.Message, true, 3500);
        }
        finally
        {
            // Hidden in finally so the busy indicator also closes when the submit fails.
            BusyIndicator.Hide();
        }
    }
}
