/*
 * Works out which 1-based PDF pages to import for the all-pages, current-page and range modes, and
 * builds status-bar text for a selection. ResolvePageIndexes relies on TryNormalize to clamp and
 * order a range.
 */
using System.Collections.Generic;

namespace LordaFen.Utils
{
    /// <summary>“页面范围”计划（无窗口逻辑，可单测）。</summary>
    public static class PageRangePlanner
    {
        /// <summary>按模式解析要导入的页（1 起算的下标列表）；<paramref name="pageCount"/> 是 PDF 总页数。</summary>
        public static IList<int> ResolvePageIndexes(PageRangeMode mode, int from, int to, int pageCount, int currentPage, out string message)
        {
            message = null;
            var list = new List<int>();
            // An empty file yields an empty list with a message in every mode.
            if (pageCount <= 0) { message = "文件没有页面。"; return list; }
            if (mode == PageRangeMode.AllPages)
            {
                for (int i = 1; i <= pageCount; i++) list.Add(i);
                return list;
            }
            if (mode == PageRangeMode.CurrentPage)
            {
                // The current page is clamped into 1..pageCount without a message; for example, 0
                // gives 1, and 12 in a 10-page file gives 10.
                int p = currentPage < 1 ? 1 : currentPage > pageCount ? pageCount : currentPage;
                list.Add(p);
                return list;
            }
            // PageRange
            if (from > pageCount)
            {
                // A start past the end is rejected before clamping, so from = 12 in a 10-page file
                // gives an empty list rather than page 10.
                message = "起始页超出 PDF 总页数 " + pageCount + "。";
                return list;
            }
            int s, e;
            // On success, message can still carry a swap or adjustment note while the list is
            // filled.
            if (!TryNormalize(from, to, pageCount, out s, out e, out message)) return list;
            for (int i = s; i <= e; i++) list.Add(i);
            return list;
        }

        /// <summary>状态栏文案，如“第 3 页” / “第 2–5 页”。</summary>
        public static string Describe(PageRangeMode mode, int from, int to)
        {
            if (mode == PageRangeMode.AllPages) return "所有";
            if (mode == PageRangeMode.CurrentPage) return "当前页";
            return from == to ? ("第 " + from + " 页") : ("第 " + from + "–" + to + " 页");
        }

        /// <summary>夹到 [1..pageCount]，起止互换；越界时给消息。成功返回 true（start/end 为夹后值）。</summary>
        public static bool TryNormalize(int from, int to, int pageCount, out int start, out int end, out string message)
        {
            start = 0; end = 0; message = null;
            if (pageCount <= 0) { message = "文件没有页面。"; return false; }
            // Example with 10 pages: from 0 and to 15 clamp to 1 and 10 with the adjustment
            // message. From 8 and to 3 swap to 3..8 with the swap message, which takes precedence
            // over the adjustment note.
            int a = from < 1 ? 1 : from > pageCount ? pageCount : from;
            int b = to < 1 ? 1 : to > pageCount ? pageCount : to;
            if (a > b)
            {
                int t = a; a = b; b = t;
                message = "已交换起止页。";
            }
            else if (a != from || b != to)
            {
                message = "已调整到有效范围（共 " + pageCount + " 页）。";
            }
            start = a; end = b;
            // Always succeeds once pageCount is positive; the message only explains what changed.
            return true;
        }
    }

    /// <summary>页面范围（无 UI 依赖的简单值对象）。</summary>
    public sealed class PageRangeSelection
    {
        public PageRangeMode Mode { get; set; }
        public int From { get; set; }
        public int To { get; set; }
    }
}
