using System.Windows.Controls;

namespace LordaFen.Views
{
    /// <summary>
    /// 图标搜索：按关键词搜索图标库，把图标导入当前文档。
    /// </summary>
    public partial class IconSearchView : UserControl
    {
        public IconSearchView()
        {
            InitializeComponent();
            // Each view instance creates its own view model; none is shared.
            DataContext = new IconSearchViewModel();
        }
    }
}
