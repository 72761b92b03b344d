using System.Windows.Controls;

namespace LordaFen.Views
{
    /// <summary>
    /// 字体面板：搜索、收藏系统字体，把字体应用到选中的文字。
    /// </summary>
    public partial class FontPickerView : UserControl
    {
        public FontPickerView()
        {
            InitializeComponent();
            // Each panel instance creates its own view model; none is shared.
            DataContext = new FontPickerViewModel();
        }
    }
}
