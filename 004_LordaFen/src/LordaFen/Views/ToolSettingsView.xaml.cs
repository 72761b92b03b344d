using System.Windows.Controls;

namespace LordaFen.Views
{
    /// <summary>
    /// 工具箱设置页：菜单名称、功能角标、主题、版本、关于与指示点位置。
    /// </summary>
    public partial class ToolSettingsView : UserControl
    {
        public ToolSettingsView()
        {
            InitializeComponent();
            // Each page instance creates its own settings view model; none is shared.
            DataContext = new SettingsViewModel();
        }
    }
}
