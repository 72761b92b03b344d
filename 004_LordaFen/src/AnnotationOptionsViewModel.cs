using System;
using System.Globalization;
using System.Threading.Tasks;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using LordaFen.Common;

/// <summary>Runs the dimension annotation on the selection with the panel's options, or clears it.</summary>
internal sealed partial class AnnotationOptionsViewModel
{
    private async void Annotate()
    {
        ICdrService cdr = CdrServiceLocator.RequireConnected();
        // Nothing runs without a connected CorelDRAW.
        if (cdr == null) return;
        // The host handle is read before the work leaves the UI thread; the toast uses it
        // afterwards.
        IntPtr host = cdr.GetHostWindowHandle();
        var request = new DimensionRequest
        {
            Mode = SelectedMode,
            Target = SelectedTarget,
            Width = AnnotateWidth,
            Height = AnnotateHeight,
            WidthPos = WidthPosition,
            HeightPos = HeightPosition,
            Offset = ParseNumber(Offset),
            Unit = SelectedUnit,
            Precision = (int)ParseNumber(Precision),
            TextSize = ParseNumber(TextSize),
            OutlineWidth = ParseNumber(IsOutlineWidthEmpty ? OutlineWidthPlaceholder : OutlineWidth),
            MinGap = ParseNumber(MinGap),
            ShowUnits = ShowUnits,
            Color = SelectedColor != null ? SelectedColor.Value : null,
        };
        int result = await Task.Run(() => cdr.AnnotateDimensions(request));
        // A negative result means nothing was annotated, so the message asks for a selection
        // first.
        ToastNotifier.ShowToast(host, result >= 0 ? "标注完成" : "标注失败，请先选择对象", result < 0, 2500);
    }

    private async void Clear()
    {
        ICdrService cdr = CdrServiceLocator.RequireConnected();
        if (cdr == null) return;
        IntPtr host = cdr.GetHostWindowHandle();
        await Task.Run(() => cdr.ExecuteRawCommand("cdr_dimension_clear"));
        ToastNotifier.ShowToast(host, "已清除标注", false, 2000);
    }

    /// <summary>The leading number of an option text ("0.2mm" gives 0.2); none gives 0.</summary>
    private static double ParseNumber(string text)
    {
        string t = (text ?? string.Empty).Trim();
        int end = 0;
        while (end < t.Length && (char.IsDigit(t[end]) || t[end] == '.' || (end == 0 && t[end] == '-'))) end++;
        double value;
        return double.TryParse(t.Substring(0, end), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0d;
    }
}
