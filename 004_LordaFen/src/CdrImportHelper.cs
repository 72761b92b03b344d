/*
 * Imports a CDR file onto the canvas through ICdrService, then works on whatever is selected
 * afterwards: it can remove an earlier model, resize, move the shape to a target corner and fit
 * the view. Each import method checks its arguments and returns false only when those checks or
 * the import itself fail. After a successful import it returns true even if the later steps throw,
 * because those exceptions are swallowed. CreateShapeTag produces the tag value that the tag-based
 * delete in ImportAndPlace looks for.
 */
using System;
using System.Windows;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;

/// <summary>
/// CDR 导入辅助方法（委托给 ICdrService）
/// 用于在导入后调整位置和尺寸
/// </summary>
internal static class CdrImportHelper
{
    /// <summary>
    /// 导入 CDR 文件后调整位置和尺寸
    /// </summary>
    /// <param name="canvasService">画布服务</param>
    /// <param name="filePath">CDR 文件路径</param>
    /// <param name="importContext">导入上下文</param>
    /// <returns>是否成功</returns>
    public static bool ImportAndPlace(
        ICdrService canvasService,
        string filePath,
        CdrImportContext importContext)
    {
        // Any missing argument ends the call before the canvas is touched, so no earlier model is
        // deleted either.
        if (canvasService == null || string.IsNullOrEmpty(filePath) || importContext == null)
        {
            return false;
        }

        // 使用 Tag 删除旧模型（推荐方式，不会误删用户其他图形）
        if (!string.IsNullOrEmpty(importContext.ShapeTag))
        {
            // The tag wins over the name when both are set. Only shapes tagged "LordaFenModel"
            // with this value are removed, so the tag must come from CreateShapeTag called with
            // that name. Failures are ignored and the import still runs.
            try
            {
                canvasService.DeleteTaggedShape("LordaFenModel", importContext.ShapeTag);
            }
            catch { }
        }
        // 备用方案：按 Name 删除
        else if (!string.IsNullOrEmpty(importContext.ShapeName))
        {
            try
            {
                // This runs only when ShapeTag is empty, and a failure here is ignored just like a
                // failure of the tag-based delete.
                canvasService.DeleteShapesByName(importContext.ShapeName);
            }
            catch { }
        }

        // 导入文件
        if (!canvasService.ImportFile(filePath))
        {
            // By this point the old model has already been removed, so a failed import leaves
            // neither the old shapes nor new ones.
            return false;
        }

        // 调整尺寸（如果指定了）
        if (importContext.HasSize)
        {
            try
            {
                // Width and Height are applied exactly as given, so the aspect ratio can change;
                // ImportAndFitToSize keeps it instead.
                canvasService.ResizeSelected(importContext.Width, importContext.Height);
            }
            catch { }
        }

        // 调整位置（如果指定了：左边界 + 底边界）
        if (importContext.IsPositionSet)
        {
            try
            {
                // Bounds are read after the resize and in document units, so the offset is
                // computed from the resized shape.
                var selectedShapes = canvasService.GetSelectedInUnit(CdrDrawUnits.Document);
                if (selectedShapes.Count > 0)
                {
                    // The offset is the target minus the current edge. For example, Left 100 and
                    // LeftX 40 give moveX 60, and Bottom 20 and BottomY 35 give moveY -15. Only
                    // the first selected entry's bounds are used.
                    double moveX = importContext.Left - selectedShapes[0].LeftX;
                    double moveY = importContext.Bottom - selectedShapes[0].BottomY;
                    canvasService.MoveSelected(moveX, moveY);
                }
            }
            catch { }
        }

        // 缩放到选中对象
        try { canvasService.FitViewToSelection(); } catch { }

        // True means only that the import succeeded; the resize, the move and the view fit may
        // have failed silently.
        return true;
    }

    /// <summary>
    /// 导入 CDR 文件（右边界定位：左边界对齐到 Left + Width，底边对齐到 Bottom）
    /// </summary>
    /// <param name="canvasService">画布服务</param>
    /// <param name="filePath">CDR 文件路径</param>
    /// <param name="importContext">导入上下文</param>
    /// <returns>是否成功</returns>
    public static bool ImportAndAlignRight(
        ICdrService canvasService,
        string filePath,
        CdrImportContext importContext)
    {
        if (canvasService == null || string.IsNullOrEmpty(filePath) || importContext == null)
        {
            return false;
        }

        // 计算右边界坐标
        double rightX = importContext.Left + importContext.Width;

        // 导入文件（不删除旧模型）
        if (!canvasService.ImportFile(filePath))
        {
            // Unlike ImportAndPlace, this method removes no earlier model before importing.
            return false;
        }

        // 调整尺寸
        if (importContext.HasSize)
        {
            try
            {
                canvasService.ResizeSelected(importContext.Width, importContext.Height);
            }
            catch { }
        }

        // 调整位置（左边界 = 右边界 rightX，底边界 = Bottom）
        try
        {
            // Positioning here runs regardless of IsPositionSet, so Left, Bottom and Width are
            // always used.
            var selectedShapes = canvasService.GetSelectedInUnit(CdrDrawUnits.Document);
            if (selectedShapes.Count > 0)
            {
                // 移动使左边界对齐到 rightX
                double moveX = rightX - selectedShapes[0].LeftX;
                double moveY = importContext.Bottom - selectedShapes[0].BottomY;
                canvasService.MoveSelected(moveX, moveY);
            }
        }
        catch { }

        // 缩放到选中对象
        try { canvasService.FitViewToSelection(); } catch { }

        return true;
    }

    /// <summary>
    /// 导入 CDR 文件（保比例缩放到目标尺寸内）
    /// </summary>
    /// <param name="canvasService">画布服务</param>
    /// <param name="filePath">CDR 文件路径</param>
    /// <param name="importContext">导入上下文</param>
    /// <returns>是否成功</returns>
    public static bool ImportAndFitToSize(
        ICdrService canvasService,
        string filePath,
        CdrImportContext importContext)
    {
        if (canvasService == null || string.IsNullOrEmpty(filePath) || importContext == null)
        {
            return false;
        }

        // 导入文件
        if (!canvasService.ImportFile(filePath))
        {
            return false;
        }

        // 记录导入后的原始尺寸
        var selectedShapes = canvasService.GetSelectedInUnit(CdrDrawUnits.Document);
        // This first read only feeds the debug log; the resize step reads the selection again.
        if (selectedShapes.Count > 0)
        {
            SilverUtil.Logging.LocalLogger.Write("CdrImportHelper", $"Imported shape size: Width={selectedShapes[0].Width}, Height={selectedShapes[0].Height}, X={selectedShapes[0].LeftX}, Y={selectedShapes[0].BottomY}",
                SilverUtil.Logging.LogLevel.Debug, "LordaFen", 132);
        }

        // 调整尺寸（保比例缩放）
        if (importContext.HasSize)
        {
            try
            {
                var resizeShapes = canvasService.GetSelectedInUnit(CdrDrawUnits.Document);
                if (resizeShapes.Count > 0)
                {
                    double originW = resizeShapes[0].Width;
                    double originH = resizeShapes[0].Height;
                    double patternW = importContext.Width;
                    double patternH = importContext.Height;

                    // The ratio is computed for the log before the size checks run. Because these
                    // are double divisions, a zero origin puts Infinity or NaN into the text
                    // instead of throwing.
                    SilverUtil.Logging.LocalLogger.Write("CdrImportHelper", 
                    $"Target: W={patternW}, H={patternH}, Origin: W={originW}, H={originH}, Ratio: {Math.Min(patternW / originW, patternH / originH)}",
                        SilverUtil.Logging.LogLevel.Debug, "LordaFen", 147);

                    // 保比例缩放后再调用 ResizeSelected 避免变形
                    if (originW > 0 && originH > 0 && patternW > 0 && patternH > 0)
                    {
                        // Taking the smaller ratio makes both sides fit. For a 100×50 target and a
                        // 200×50 origin the ratios are 0.5 and 1.0, so the ratio is 0.5 and the
                        // new size is 100×25.
                        double ratio = Math.Min(patternW / originW, patternH / originH);
                        if (ratio > 0)
                        {
                            // If any size is zero or negative, this step is skipped and the import
                            // keeps its imported size.
                            canvasService.ResizeSelected(originW * ratio, originH * ratio);
                        }
                    }
                }
            }
            catch { }
        }

        // 调整位置（左边界 + 底边界）
        if (importContext.IsPositionSet)
        {
            try
            {
                // The selection is read again because the resize changed the bounds; the earlier
                // list would give a stale offset.
                var moveShapes = canvasService.GetSelectedInUnit(CdrDrawUnits.Document);
                if (moveShapes.Count > 0)
                {
                    // 计算移动偏移
                    double moveX = importContext.Left - moveShapes[0].LeftX;
                    double moveY = importContext.Bottom - moveShapes[0].BottomY;
                    
                    SilverUtil.Logging.LocalLogger.Write("CdrImportHelper", 
                        $"Move Target: ({importContext.Left}, {importContext.Bottom}), Current: ({moveShapes[0].LeftX}, {moveShapes[0].BottomY}), Move: ({moveX}, {moveY})",
                        SilverUtil.Logging.LogLevel.Debug, "LordaFen", 168);
                        
                    canvasService.MoveSelected(moveX, moveY);
                }
            }
            catch { }
        }

        // 缩放到选中对象
        try { canvasService.FitViewToSelection(); } catch { }

        return true;
    }

    /// <summary>
    /// 导入文件并缩放到选中对象（尺寸参数不参与处理）
    /// </summary>
    public static bool ImportAndFitViewWithBounds(
        ICdrService canvasService,
        string filePath,
        double? width,
        double? height)
    {
        if (canvasService == null || string.IsNullOrEmpty(filePath))
        {
            return false;
        }

        bool success = canvasService.ImportFile(filePath);
        if (success)
        {
            try
            {
                canvasService.FitViewToSelection();
            }
            catch { }
        }
        // The result reflects only the import; a failure of the view fit is swallowed.
        return success;
    }

    /// <summary>
    /// 导入文件（基础功能）
    /// </summary>
    public static bool ImportAndFitView(ICdrService canvasService, string filePath)
    {
        if (canvasService == null || string.IsNullOrEmpty(filePath))
        {
            return false;
        }

        bool success = canvasService.ImportFile(filePath);
        if (success)
        {
            try
            {
                canvasService.FitViewToSelection();
            }
            catch { }
        }
        return success;
    }

    /// <summary>
    /// 给选中对象打 Tag（用于后续删除）
    /// </summary>
    /// <param name="canvasService">画布服务</param>
    /// <param name="tagName">Tag 名称</param>
    /// <returns>生成的 Tag 值，失败返回 null</returns>
    public static string CreateShapeTag(ICdrService canvasService, string tagName)
    {
        // tagName is not checked and is passed on as-is.
        if (canvasService == null)
        {
            return null;
        }

        // 生成唯一 Tag 值
        string tagValue = Guid.NewGuid().ToString("N");

        // 打 Tag
        string shapeId = canvasService.TagSelectedShape(tagName, tagValue, null, null);
        // An empty shape id from TagSelectedShape counts as failure. The resulting null ShapeTag
        // makes a later ImportAndPlace fall back to deleting by name.
        if (string.IsNullOrEmpty(shapeId))
        {
            return null;
        }

        return tagValue; // 返回 Tag 值用于后续删除
    }
}
