namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 结果槽数量徽章的纯文本/显隐规则（无 WPF 控件，可无头单测）。
    /// 徽章仅做单/多结果指示：n=1→"单结果"，n&gt;1→"多结果×N"，0→不显示。
    /// </summary>
    public static class SubmittingBadgePolicy
    {
        /// <summary>只要有至少 1 个占位卡"生成中"就显示徽章。</summary>
        public static bool ShouldShow(int count) => count > 0;

        /// <summary>
        /// 状态文案：<paramref name="count"/>=1 返回 "单结果"；&gt;1 返回 "多结果×N"；
        /// &lt;=0 返回 null（表示不显示徽章）。
        /// </summary>
        public static string Text(int count)
        {
            // Zero and negative counts give null, which callers treat as hiding the badge. This
            // agrees with ShouldShow.
            if (count <= 0) return null;
            if (count == 1) return "单结果";
            return "多结果×" + count;
        }
    }
}
