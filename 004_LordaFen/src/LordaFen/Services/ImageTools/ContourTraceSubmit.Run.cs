using System;
using System.Globalization;
using System.Threading.Tasks;
using DrareriaInterface.Cdr;
using LordaFen.Common;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;

namespace LordaFen.Services.ImageTools;

public static partial class ContourTraceSubmit
{
    /// <summary>The add-in's options: the outward offset of the traced contour in millimetres.</summary>
    public static string BuildOptions(double offsetMm)
    {
        return new JObject { ["offsetMm"] = offsetMm }.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>
    /// Traces the outline of the selected bitmap at the offset (the add-in draws the contour); a
    /// null answer is a failure.
    /// </summary>
    public static async Task RunAsync(ICdrService cdrService, IntPtr hwnd, double offsetMm)
    {
        if (cdrService.GetSelectionCount() <= 0)
        {
            ToastNotifier.ShowToast(hwnd, "请先选中要巡边的位图", true, 3000);
            return;
        }
        try
        {
            string result = await Task.Run(() => cdrService.ContourTrace(BuildOptions(offsetMm)));
            LocalLogger.Write(LogCategory, Title + " offsetMm=" + offsetMm.ToString(CultureInfo.InvariantCulture) + " result=" + (result ?? "<null>"));
            ToastNotifier.ShowToast(hwnd, result != null ? Title + "完成" : Title + "失败", result == null, 3000);
        }
        catch (Exception ex)
        {
            ToastNotifier.ShowToast(hwnd, ex.Message, true, 3500);
        }
    }
}
