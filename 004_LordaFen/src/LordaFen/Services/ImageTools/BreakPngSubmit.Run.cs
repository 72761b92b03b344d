using System;
using System.Threading.Tasks;
using DrareriaInterface.Cdr;
using LordaFen.Common;
using SilverUtil.Logging;

namespace LordaFen.Services.ImageTools;

public static partial class BreakPngSubmit
{
    /// <summary>
    /// Splits the selected transparent PNG into its separate pieces in CorelDRAW (the add-in does
    /// the work; no options means its defaults).
    /// </summary>
    public static async Task RunAsync(ICdrService cdrService, IntPtr hwnd)
    {
        if (cdrService.GetSelectionCount() <= 0)
        {
            ToastNotifier.ShowToast(hwnd, "请先选中要拆分的透明 PNG 位图", true, 3000);
            return;
        }
        try
        {
            bool done = await Task.Run(() => cdrService.BreakPngApply("{}"));
            LocalLogger.Write(LogCategory, Title + " result=" + done);
            ToastNotifier.ShowToast(hwnd, done ? Title + "完成" : Title + "失败", !done, 3000);
        }
        catch (Exception ex)
        {
            ToastNotifier.ShowToast(hwnd, ex.Message, true, 3500);
        }
    }
}
