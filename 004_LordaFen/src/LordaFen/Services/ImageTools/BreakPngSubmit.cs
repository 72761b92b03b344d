/*
 * Holds the display title and log category for the transparent asset pack splitting tool.
 */
namespace LordaFen.Services.ImageTools;

/// <summary>
/// 图像工具「拆分透明素材包」入口。
/// </summary>
public static partial class BreakPngSubmit
{
    /// <summary>操作名</summary>
    public const string Title = "拆分透明素材包";
    public const string LogCategory = "ImageBreakPng";
}
