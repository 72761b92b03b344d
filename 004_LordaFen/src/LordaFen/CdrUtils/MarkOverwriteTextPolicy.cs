/*
 * Picks fixed confirmation strings for the overwrite prompt. Note returns empty when no order line
 * is bound, and otherwise one of two texts chosen by bindToLine. LocationText picks by registry
 * coverage.
 */
namespace LordaFen.CdrUtils
{
    /// <summary>Copy for OA overwrite confirmation (Group E).</summary>
    public static class MarkOverwriteTextPolicy
    {
        public static string Note(bool hasBoundOrderLine, bool bindToLine)
        {
            if (!hasBoundOrderLine) return string.Empty;
            if (!bindToLine)
                return "⚠ 标签将覆盖至新绑定行";
            return "此标签识别码已而修改，将进行標記";
        }

        public static string LocationText(bool allInRegistry)
        {
            if (!allInRegistry)
                return "未填充 magTag，无法视为已记录";
            return "已填充 magTag，图像已纳管";
        }
    }
}
