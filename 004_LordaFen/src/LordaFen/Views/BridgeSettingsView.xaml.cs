using System.Windows.Controls;

namespace LordaFen.Views
{
    /// <summary>
    /// 留位边面板：设置桥宽等参数，识别并留边，调整选中的留边。
    /// </summary>
    public partial class BridgeSettingsView : UserControl
    {
        public BridgeSettingsView()
        {
            InitializeComponent();
            // Each panel instance creates its own view model; none is shared.
            DataContext = new BridgeSettingsViewModel();
        }
    }
}
