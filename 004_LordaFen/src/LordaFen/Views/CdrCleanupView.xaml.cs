using System.Windows.Controls;

namespace LordaFen.Views
{
    /// <summary>
    /// 断字清理：查找断裂图元、删除字符框。
    /// </summary>
    public partial class CdrCleanupView : UserControl
    {
        public CdrCleanupView()
        {
            InitializeComponent();
            // Each panel instance creates its own view model; none is shared.
            DataContext = new CdrCleanupViewModel();
        }
    }
}
