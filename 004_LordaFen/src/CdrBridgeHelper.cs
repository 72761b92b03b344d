/*
 * Helpers around the host CDR service for bridge work. One reads the geometry of exactly one
 * selected curve or rectangle. Another deletes a shape by name, then resizes and repositions the
 * selection. A third exports the selection to a temporary PNG with a size limit, and the last runs
 * an asynchronous export synchronously. TryGetSelectedShape returns name, size and lower-left
 * corner in the same form ResizeAndMoveShape takes. The Try methods report problems by toast and
 * return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;

/// <summary>留边相关的 CDR 图形读取、调整与导出辅助方法</summary>
internal static partial class CdrBridgeHelper
{
    /// <summary>读取当前唯一选中图形的名称、尺寸与左下角位置；不满足条件时提示并返回 false。</summary>
    public static bool TryGetSelectedShape(ICdrService service, IntPtr hostWindow, out string name,
        out double width, out double height, out double left, out double bottom)
    {
        name = null;
        width = height = left = bottom = 0d;
        try
        {
            List<CdrShapeInfo> selection = service.GetSelection();
            // An empty selection and a multiple selection each get their own message. Both leave
            // the out values at null and 0.
            if (selection.Count == 0)
            {
                ToastNotifier.ShowToast(hostWindow, "请先选择一个图形", true, 3000);
                return false;
            }
            if (selection.Count > 1)
            {
                ToastNotifier.ShowToast(hostWindow, "只能选择一个图形", true, 3000);
                return false;
            }

            CdrShapeInfo shape = selection[0];
            // Groups and shapes with a null type are rejected, as is any type whose name contains
            // neither "Curve" nor "Rectangle" (ordinal substring match), such as "Ellipse".
            if (shape.IsGroup || shape.Type == null
                || (!shape.Type.Contains("Curve") && !shape.Type.Contains("Rectangle")))
            {
                ToastNotifier.ShowToast(hostWindow, "所选图形类型不受支持", true, 3000);
                return false;
            }

            name = shape.Name;
            width = shape.Width;
            height = shape.Height;
            left = shape.LeftX;
            bottom = shape.BottomY;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from the service is shown as its message, and the out values keep
            // their defaults.
            ToastNotifier.ShowToast(hostWindow, ex.Message, true, 3000);
            return false;
        }
    }

    /// <summary>按名称删除旧图形后，把选区缩放到指定尺寸并移动到指定左下角位置。</summary>
    public static void ResizeAndMoveShape(ICdrService service, string name, double width, double height,
        double left, double bottom)
    {
        if (!string.IsNullOrEmpty(name))
        {
            try
            {
                // A failed delete is ignored so that the resize and move below still run.
                service.DeleteShapesByName(name);
            }
            catch { }
        }

        try
        {
            service.ResizeSelected(width, height);
            List<CdrShapeInfo> selection = service.GetSelection();
            if (selection.Count > 0)
            {
                // The move is a delta from the first selected shape's current lower-left corner.
                // For example, a target left of 10 and a current left of 4 give dx = 6.
                double dx = left - selection[0].LeftX;
                double dy = bottom - selection[0].BottomY;
                service.MoveSelected(dx, dy);
            }
        }
        catch { }
    }

    /// <summary>把选区导出为临时图片（300 DPI，超过 8 MB 视为失败）。</summary>
    public static bool TryExportImage(ICdrService service, IntPtr hostWindow, string shapeName,
        out string imagePath, string format, int quality)
    {
        // A new GUID in the file name keeps repeated exports in the temp folder from colliding.
        imagePath = Path.Combine(Path.GetTempPath(), string.Format("bridge_{0}.png", Guid.NewGuid()));
        if (!service.ExportAsImage(imagePath, format, quality, 300))
        {
            ToastNotifier.ShowToast(hostWindow, "导出图片失败", true, 3000);
            imagePath = null;
            return false;
        }

        FileInfo file = new FileInfo(imagePath);
        // The limit is 8 × 1024 × 1024 = 8,388,608 bytes. The size check runs only if the file
        // exists.
        if (file.Exists && file.Length > 8L * 1024 * 1024)
        {
            ToastNotifier.ShowToast(hostWindow, "导出的图片超过 8MB", true, 3000);
            imagePath = null;
            return false;
        }
        return true;
    }

    /// <summary>在后台线程执行导出并同步等待结果。</summary>
    public static string RunExportSync(string sourcePath, string targetPath, string format, IntPtr windowHandle, int quality)
    {
        // Task.Run starts ExportAsync on a thread-pool thread, and .Result blocks the calling
        // thread until it finishes; a failure comes out wrapped in an AggregateException.
        return Task.Run(() => ExportAsync(sourcePath, targetPath, format, windowHandle, quality)).Result;
    }
}
