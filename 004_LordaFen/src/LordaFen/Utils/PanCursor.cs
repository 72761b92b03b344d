/*
 * Supplies the pan-mode cursor by loading it once from an application resource whose size is
 * chosen from the system cursor width. The result is cached, including a null result on failure.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Resources;
using LordaFen.Services.CanvasBoard;

namespace LordaFen.Utils
{
    /// <summary>
    /// "拖拽模式"的自定义鼠标指针。
    /// 从应用资源读取光标数据，按系统光标宽度（SM_CXCURSOR）选尺寸（见 <see cref="PanCursorPolicy"/>）。
    /// 解析失败时返回 null → 调用方回退系统指针。
    /// </summary>
    public static class PanCursor
    {
        private static bool _resolved;
        private static Cursor _current;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        public static Cursor Current
        {
            get
            {
                // Resolution runs on first access only; a failed load stays null for the rest of
                // the process instead of being retried.
                if (!_resolved) { _current = Resolve(); _resolved = true; }
                return _current;
            }
        }

        // SM_CXCURSOR = 13
        private static int CursorWidth { get { return GetSystemMetrics(13); } }

        private static Cursor Resolve()
        {
            try
            {
                string uri = PanCursorPolicy.ResourcePath(PanCursorPolicy.ChooseSize(CursorWidth));
                // Any exception from building the URI, reading the resource or parsing the cursor
                // is caught below and gives null.
                StreamResourceInfo info = Application.GetResourceStream(new System.Uri(uri));
                if (info == null || info.Stream == null) return null;
                using (System.IO.Stream s = info.Stream)
                {
                    // The using block disposes the resource stream once the Cursor constructor
                    // returns.
                    return new Cursor(s);
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
