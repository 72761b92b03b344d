/*
 * Chooses a pan cursor image size that matches the system cursor size and builds the resource path
 * for that size.
 */
using System.Globalization;

namespace LordaFen.Services.CanvasBoard;

/// <summary>
/// 平移光标的尺寸选择与资源路径。
/// </summary>
public static class PanCursorPolicy
{
    public static readonly int[] AvailableSizes = { 32, 48, 64 };

    /// <summary>取不小于系统光标像素的最小可用尺寸；都不够时取最大的。</summary>
    public static int ChooseSize(int systemCursorPixels)
    {
        var sizes = AvailableSizes;
        // Relies on AvailableSizes being ascending: 40 gives 48, 32 gives 32, and 100 exceeds all
        // sizes and gives 64.
        for (var i = 0; i < sizes.Length; i++)
        {
            if (systemCursorPixels <= sizes[i])
                return sizes[i];
        }
        return sizes[sizes.Length - 1];
    }

    public static string ResourcePath(int size)
    {
        // The size is written with invariant digits between the two StringTable.bgg pieces.
        return StringTable.bgg(-533199641) + size.ToString(CultureInfo.InvariantCulture) + StringTable.bgg(-533199726);
    }
}
