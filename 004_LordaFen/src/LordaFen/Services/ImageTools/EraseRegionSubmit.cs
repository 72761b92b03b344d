namespace LordaFen.Services.ImageTools;

/// <summary>
/// 图像工具「区域擦除」入口。
/// </summary>
public static partial class EraseRegionSubmit
{
}
