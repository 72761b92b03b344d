/*
 * Holds the display title and log category for the contour tracing image tool.
 */
namespace LordaFen.Services.ImageTools;

/// <summary>
/// 图像工具「轮廓巡边」入口。
/// </summary>
public static partial class ContourTraceSubmit
{
    /// <summary>操作名</summary>
    public const string Title = "轮廓巡边";
    public const string LogCategory = "ContourTrace";
}
