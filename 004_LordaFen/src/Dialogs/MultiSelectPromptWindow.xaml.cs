/*
 * Modal three-way prompt shown after several entities open as woven groups. The count is formatted
 * into both the message and the title, and each button stores its MultiSelectResult before
 * closing.
 */
using System.Windows;
using LordaFen.Views;
using DrareriaShared.UI.Controls;

namespace Dialogs
{
    /// <summary>
    /// 多选打开后的行为选择弹窗：
    ///   - 编组逐个标记 → MultiSelectResult.GroupThenMark
    ///   - 批量标记    → MultiSelectResult.BatchMark
    ///   - 取消        → MultiSelectResult.Cancel
    /// 三按钮直接关闭并回填本窗的结果。
    /// </summary>
    internal sealed partial class MultiSelectDialog : SelroNexDialogBase
    {
        private MultiSelectResult _result;

        private MultiSelectDialog(int totalCount)
        {
            InitializeComponent();
            // The private MessageModel below serves as DataContext so the XAML can bind Message
            // and Title.
            DataContext = new MessageModel
            {
                Message = string.Format("检测到 {0} 个实体被编织成组打开。", totalCount),
                Title = string.Format("检测到 {0} 个实体被编织成组打开，如何处理这些编织组？", totalCount),
            };
        }

        internal static MultiSelectResult ShowMultiSelect(Window owner, int totalCount)
        {
            var window = new MultiSelectDialog(totalCount);
            WindowPlacement.PlaceWindowRelativeTo(window, owner);
            window.ShowDialog();
            // Closing without a button, for example from the title bar, leaves _result at the
            // enum's default value, which is returned as is.
            return window._result;
        }

        private void GroupThenMarkButton_Click(object sender, RoutedEventArgs e)
        {
            _result = MultiSelectResult.GroupThenMark;
            Close();
        }

        private void BatchMarkButton_Click(object sender, RoutedEventArgs e)
        {
            _result = MultiSelectResult.BatchMark;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _result = MultiSelectResult.Cancel;
            Close();
        }

        /// <summary>
        /// Plain holder for the two bound strings. It raises no change notifications, so later
        /// changes would not reach the view.
        /// </summary>
        private sealed class MessageModel
        {
            public string Message { get; set; }

            public string Title { get; set; }
        }
    }
}
