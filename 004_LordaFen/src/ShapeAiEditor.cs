/*
 * Sends one selected RGB bitmap to an image edit service and places the returned picture next to
 * it. ApplyAiEditToSelection checks the mode and the selection, exports an unscaled duplicate as a
 * temp JPEG, and hands the path to RequestAiEdit. RequestAiEdit posts the image as Base64 and
 * writes the reply image to another temp file. PlaceBeside then imports that file, sizes it and
 * aligns it against the original.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LordaFen.Bridge;
using Corel.Interop.VGCore;
using Newtonsoft.Json.Linq;

/// <summary>
/// 把当前选中的位图发送到编辑服务，并把返回的图片导入到原图右侧。
/// </summary>
internal sealed class ShapeAiEditor
{
    public ShapeAiEditor(int mode, IVGApplication application)
    {
    }

    private static string CreateTempFilePath()
    {
        // All temp files share one folder, which TempDirectoryPaths also scans, and the GUID name
        // keeps concurrent edits apart.
        var folder = Path.Combine(Path.GetTempPath(), "LordaFenAiEdit");
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var fileName = string.Format("{0}.jpg", Guid.NewGuid());
        return Path.Combine(folder, fileName);
    }

    /// <summary>对选中的单个 RGB 位图执行编辑（模式只能为 0 或 1）。</summary>
    public static void ApplyAiEditToSelection(int mode, IVGApplication application)
    {
        if (mode != 0 && mode != 1)
        {
            throw new Exception("不支持的编辑模式");
        }

        var selection = application.ActiveSelectionRange;
        if (selection.Count == 0)
        {
            throw new Exception("请先选中一张位图");
        }

        if (selection.Count > 1)
        {
            throw new Exception("只能选中一个对象");
        }

        var shape = selection.Shapes.First;
        if (shape == null)
        {
            throw new Exception("请先选中一张位图");
        }

        if (shape.Type != cdrShapeType.cdrBitmapShape)
        {
            throw new Exception("选中的对象不是位图");
        }

        if (shape.Bitmap.Image.Type != cdrImageType.cdrRGBColorImage)
        {
            throw new Exception("仅支持 RGB 位图");
        }

        var exportPath = CreateTempFilePath();
        var copy = shape.Duplicate(0d, 0d);
        // Stretching by the reciprocal of the absolute scale undoes any scaling, so a copy shown
        // at 0.5 is stretched by 2 before export.
        copy.Stretch(1d / copy.AbsoluteHScale, 1d / copy.AbsoluteVScale, false);
        // Only the copy is selected, so exporting the selection range writes just that bitmap; the
        // copy is deleted right after.
        copy.CreateSelection();
        application.ActiveDocument.Export(exportPath, cdrFilter.cdrJPEG, cdrExportRange.cdrSelection, null, null);
        copy.Delete();
        PlaceBeside(application, shape, selection, RequestAiEdit(mode, exportPath));
    }

    /// <summary>Sends the exported picture to the edit service; returns the temp file of the picture it gives back.</summary>
    internal static string RequestAiEdit(int mode, string exportPath)
    {
        var imageBase64 = Convert.ToBase64String(File.ReadAllBytes(exportPath));
        // Doubled braces are literal in string.Format, and Base64 contains no quotes or
        // backslashes, so the text is valid JSON.
        var body = string.Format("{{\"mode\":{0},\"image\":\"{1}\"}}", mode, imageBase64);
        // The call waits up to 120000 ms, which is two minutes, as both the request timeout and
        // the call's own limit.
        var response = LordaFen.AttachBridge.Services.Http.SendHttpRequest(new HttpProxyRequest
        {
            Method = "POST",
            Url = "https://image-edit.example/api/edit",
            Body = body,
            TimeoutMilliseconds = 120000,
            Headers = new Dictionary<string, string>
            {
                ["Content-Type"] = "application/json"
            }
        }, 120000);

        if (!response.Success || response.StatusCode != 200)
        {
            throw new Exception("编辑请求失败：" + response.ErrorMessage);
        }

        var json = JObject.Parse(response.Body);
        // Success needs HTTP 200, a code of 10000 and a data.aw_picture_file value; anything else
        // throws.
        if (json["code"] == null || (int)json["code"] != 10000
            || json["data"] == null || json["data"]["aw_picture_file"] == null)
        {
            throw new Exception("编辑服务返回的结果无效");
        }

        var resultBytes = Convert.FromBase64String((string)json["data"]["aw_picture_file"]);
        var resultPath = CreateTempFilePath();
        File.WriteAllBytes(resultPath, resultBytes);
        return resultPath;
    }

    private static void PlaceBeside(IVGApplication application, Shape shape, ShapeRange selection, string resultPath)
    {
        application.ActiveLayer.Import(resultPath, cdrFilter.cdrAutoSense, null);

        // The active selection is read right after the import to get the imported picture.
        var imported = application.ActiveSelectionRange;
        imported.SetSize(shape.SizeWidth, shape.SizeHeight);
        // The two alignments put the left edge on the original's right edge and the bottom level
        // with the selection's bottom, so the result sits beside the original at the same size.
        imported.AlignToPoint(cdrAlignType.cdrAlignLeft, shape.RightX, selection.BottomY, cdrTextAlignOrigin.cdrTextAlignBoundingBox);
        imported.AlignToPoint(cdrAlignType.cdrAlignBottom, shape.RightX, selection.BottomY, cdrTextAlignOrigin.cdrTextAlignBoundingBox);
    }
}
