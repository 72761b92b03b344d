namespace LordaFen.Utils
{
    /// <summary>无 WPF 依赖的搜索选择逻辑，单测亦可引用。</summary>
    public static class SearchSelectionPolicy
    {
        /// <summary>
        /// 上下键导航。
        /// 有选中（索引 >= 0）时：按 delta 移动并夹到 [0, itemCount-1]；撞到顶边/底边时停住不再变化。
        /// 无选中（索引 &lt; 0）时：Down 落到首项（索引 0）、Up 落到末项（索引 itemCount-1）；delta 不参与决策。
        /// itemCount &lt;= 0 时一律返回 -1。
        /// </summary>
        public static int Move(int currentIndex, int itemCount, int delta)
        {
            if (itemCount <= 0) return -1;

            if (currentIndex < 0)
            {
                return delta < 0 ? itemCount - 1 : 0;
            }

            // E.g. index 2 with delta -5 → 0, and index 8 of 10 with delta +3 → 9. With no
            // selection, a delta of 0 lands on the first item.
            int next = currentIndex + delta;
            if (next < 0) return 0;
            if (next >= itemCount) return itemCount - 1;
            return next;
        }
    }
}
