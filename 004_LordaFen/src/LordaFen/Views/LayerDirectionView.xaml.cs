using System.Windows.Controls;

namespace LordaFen.Views
{
    /// <summary>
    /// 内孔方向：按选择的外层方向修复选中对象的内孔。
    /// </summary>
    public partial class LayerDirectionView : UserControl
    {
        public LayerDirectionView()
        {
            InitializeComponent();
            // Each view instance creates its own view model; none is shared.
            DataContext = new LayerDirectionViewModel();
        }
    }
}
