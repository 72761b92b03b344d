using System;
using System.Threading.Tasks;
using System.Windows.Interop;
using DrareriaInterface.Cdr;
using LordaFen.Common;
using LordaFen.Views;

namespace LordaFen.Services.ImageTools;

public static partial class EraseRegionSubmit
{
    /// <summary>
    /// Opens the erase window on the selected bitmap (the inpaint mode when isPro) and places the
    /// confirmed result over the original.
    /// </summary>
    public static async Task SubmitFromSelectionAsync(ICdrService cdrService, IntPtr hwnd, bool isPro)
    {
        // Requires exactly one bitmap and exports it as PNG, with maxEdge set to 4096.
        string imagePath = SelectedBitmapExport.Export(cdrService, true, ".png", 4096, out var shapes, out var reason);
        if (imagePath == null)
        {
            ToastNotifier.ShowToast(hwnd, reason, true, 3000);
            return;
        }
        var window = new EraseRegionWindow(imagePath, isPro);
        if (hwnd != IntPtr.Zero)
        {
            // Owned by the CorelDRAW window so that it stays in front of it. Skipped when there is
            // no handle.
            new WindowInteropHelper(window).Owner = hwnd;
        }
        // Both a true dialog result and an explicit confirm are required before anything is
        // placed.
        if (window.ShowDialog() != true || !window.UserConfirmedImport)
        {
            return;
        }
        bool imported = await Task.Run(() => cdrService.ImportFile(window.ImportedResultPath, SelectedBitmapExport.PlacementOf(shapes)));
        ToastNotifier.ShowToast(hwnd, imported ? "已置入 CorelDRAW" : "置入 CorelDRAW 失败", !imported, 3000);
    }
}
