using System;
using System.Threading.Tasks;
using DrareriaInterface.Cdr;
using LordaFen.Common;

/// <summary>
/// The broken-character tools: count the broken elements of the selection, and delete the
/// character box rectangles that text splitting leaves behind.
/// </summary>
internal sealed partial class CdrCleanupViewModel
{
    private async void RunBrokenChar()
    {
        ICdrService cdr = CdrServiceLocator.RequireConnected();
        if (cdr == null) return;
        IntPtr host = cdr.GetHostWindowHandle();
        try
        {
            int broken = await Task.Run(() => cdr.BrokenElements());
            // A count of zero or less reads as nothing found.
            ToastNotifier.ShowToast(host, broken > 0 ? "发现 " + broken + " 个断裂图元，已选中" : "未发现断裂图元", false, 3000);
        }
        catch (Exception ex)
        {
            ToastNotifier.ShowToast(host, ex.Message, true, 3000);
        }
    }

    private async void RunDeleteCharRectShapes()
    {
        ICdrService cdr = CdrServiceLocator.RequireConnected();
        if (cdr == null) return;
        IntPtr host = cdr.GetHostWindowHandle();
        string reply = await Task.Run(() => cdr.ExecuteRawCommand("delete_char_rect_shapes"));
        int deleted = 0;
        bool ok = false;
        try
        {
            // An empty reply is read as {} and so reads as a failure.
            var jo = Newtonsoft.Json.Linq.JObject.Parse(string.IsNullOrWhiteSpace(reply) ? "{}" : reply);
            ok = jo.Value<bool?>("ok") ?? false;
            // The count sits under result.deleted and is 0 when missing.
            deleted = jo["result"]?.Value<int?>("deleted") ?? 0;
        }
        catch { }
        ToastNotifier.ShowToast(host, ok ? "已删除 " + deleted + " 个字符框" : "删除字符框失败", !ok, 3000);
    }
}
