using System.Windows.Controls;

namespace LordaFen.Views
{
    /// <summary>
    /// 高版本文件：把新版 CorelDRAW 保存的文件转换后打开。
    /// </summary>
    public partial class HighVersionView : UserControl
    {
        public HighVersionView()
        {
            InitializeComponent();
            // Each view instance creates its own view model; none is shared.
            DataContext = new HighVersionViewModel();
        }
    }
}
