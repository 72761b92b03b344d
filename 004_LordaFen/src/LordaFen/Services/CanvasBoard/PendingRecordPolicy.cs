/*
 * Makes pure decisions about where a region task's result should land and how to rebuild the
 * pending image for it. Plan picks a route from board ids and window state. ShouldRestore compares
 * undo generations. FindById locates an image by id, and RecordFor copies a prototype's identity
 * and geometry into a new pending object.
 */
using System;
using System.Collections.Generic;

namespace LordaFen.Services.CanvasBoard;

/// <summary>
/// 区域处理任务结果去向与查找的纯策略，不碰后端、不读写画布状态本身。
/// </summary>
public static class PendingRecordPolicy
{
    /// <summary>
    /// 结果该落到哪份画布上。
    ///
    /// 目标画板为空 → 无处可落；窗口已关或不能写 → 落到画板文件；
    /// 画板 ID 不同 → 落到画板文件；否则直接落在当前画面。
    /// </summary>
    public static PendingRecordRoute Plan(
        string? currentBoardId, string? targetBoardId, bool windowClosed, bool canWrite)
    {
        // Checks run in order, so a blank target wins even over a closed window. A null current id
        // differs from any target under the ordinal comparison, so it routes to the board file.
        if (string.IsNullOrWhiteSpace(targetBoardId)) return PendingRecordRoute.Unreachable;
        if (windowClosed || !canWrite) return PendingRecordRoute.BoardFile;
        if (!string.Equals(currentBoardId, targetBoardId, StringComparison.Ordinal))
            return PendingRecordRoute.BoardFile;
        return PendingRecordRoute.LiveScene;
    }

    /// <summary>
    /// 提交时与当前的撤销代数不同时为真。
    /// </summary>
    public static bool ShouldRestore(int generationAtSubmit, int currentGeneration)
    {
        // For example, generation 5 at submit and 6 now gives true.
        return generationAtSubmit != currentGeneration;
    }

    /// <summary>
    /// 在给定集合里按 <see cref="CanvasObject.Id"/> 找图像对象。
    /// </summary>
    public static ImageObject FindById(IEnumerable<CanvasObject> objects, string id)
    {
        // Returns the first ImageObject whose id matches exactly, including case. Other object
        // types with that id are passed over, and a null collection or blank id yields null.
        if (objects == null || string.IsNullOrWhiteSpace(id)) return null;
        foreach (var o in objects)
            if (o is ImageObject io && string.Equals(io.Id, id, StringComparison.Ordinal)) return io;
        return null;
    }

    /// <summary>
    /// 按原型生成一份待定记录：同 ID、同路径、同位置尺寸，并挂上任务 ID。
    /// </summary>
    public static ImageObject RecordFor(ImageObject prototype, string taskId)
    {
        // The record takes the prototype's id, path and PendingRole as well as its position and
        // size, with the given task id attached. A null prototype yields null.
        if (prototype == null) return null;
        var rec = ImageObject.CreatePending(prototype.Name);
        rec.RestoreId(prototype.Id);
        rec.SetPlannedPath(prototype.SourcePath);
        rec.PendingTaskId = taskId;
        rec.PendingRole = prototype.PendingRole;
        rec.X = prototype.X;
        rec.Y = prototype.Y;
        rec.Width = prototype.Width;
        rec.Height = prototype.Height;
        return rec;
    }
}
