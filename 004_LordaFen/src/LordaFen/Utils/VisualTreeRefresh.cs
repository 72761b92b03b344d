using System.Windows;
using System.Windows.Media;

namespace LordaFen.Utils
{
    /// <summary>
    /// VisualTree 工具集
    /// 作用：从给定根节点向下对整棵可视树强制刷新一次 InvalidateVisual
    /// 边界：
    ///   — 深度上限 = 64
    ///   — 跳过 Visibility == Collapsed 的子树
    /// </summary>
    public static class VisualTreeRefresh
    {
        //──────────────────────────────────────────────
        // 公开 API
        //──────────────────────────────────────────────
        /// <summary>
        /// 从给定根 Element 向下深度优先遍历，对每个 UIElement 调一次 InvalidateVisual()。
        /// 会跳过 Visibility == Collapsed 子树。
        /// </summary>
        /// <param name="root">遍历起点（自身也会被 InvalidateVisual）</param>
        public static void InvalidateAll(DependencyObject root)
        {
            // The root starts at depth 0.
            InvalidateSubtree(root, 0);
        }

        private static void InvalidateSubtree(DependencyObject element, int depth)
        {
            // A null root, or a null child, is a no-op.
            if (element == null)
                return;

            const int MAX_DEPTH = 64;
            // Uses depth > 64, so 65 levels are processed including the root. Anything deeper is
            // skipped along with its descendants.
            if (depth > MAX_DEPTH)
                return;

            // 逐节点 InvalidateVisual（跳过 Collapsed 子树）
            if (element is UIElement ui)
            {
                // A collapsed element is neither invalidated nor descended into. Hidden elements
                // are still processed.
                if (ui.Visibility == Visibility.Collapsed)
                    return;

                ui.InvalidateVisual();
            }

            // 子树遍历
            for (int i = 0, count = VisualTreeHelper.GetChildrenCount(element); i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);
                InvalidateSubtree(child, depth + 1);
            }
        }
    }
}
