using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;

namespace LordaFen.Services.ImageTools;

/// <summary>
/// Exports the CorelDRAW selection to a temp image for an image tool, and gives the placement
/// of the result over the original.
/// </summary>
internal static class SelectedBitmapExport
{
    /// <summary>
    /// The exported file's path, or null with a reason the caller shows. singleBitmap requires
    /// exactly one bitmap to be selected; otherwise any selection is exported as one image.
    /// </summary>
    public static string Export(ICdrService service, bool singleBitmap, string extension, int maxEdge, out List<CdrShapeInfo> shapes, out string reason)
    {
        reason = null;
        shapes = service.GetSelection() ?? new List<CdrShapeInfo>();
        if (shapes.Count == 0 || (singleBitmap && (shapes.Count != 1 || !shapes[0].IsBitmap)))
        {
            reason = singleBitmap ? "请选中单个位图后再试" : "请先在 CorelDRAW 中选中对象";
            return null;
        }
        string folder = Path.Combine(Path.GetTempPath(), "LordaFen", "ImageTools");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "selection-" + Guid.NewGuid().ToString("N") + extension);
        if (!service.ExportAsImage(path, extension.TrimStart('.'), maxEdge, 300) || !File.Exists(path))
        {
            reason = "导出选中对象失败";
            return null;
        }
        return path;
    }

    /// <summary>Places a result where the exported selection was, at its size.</summary>
    public static CdrImportContext PlacementOf(List<CdrShapeInfo> shapes)
    {
        return CdrImportContext.FromSelection(shapes, "fit");
    }
}
