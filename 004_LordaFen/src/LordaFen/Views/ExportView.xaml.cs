using System.Windows.Controls;

namespace LordaFen.Views
{
    /// <summary>
    /// 批量导出页：导出范围、格式、分辨率、命名格式与保存位置，按命名格式逐个导出页面或选中对象。
    /// </summary>
    public partial class ExportView : UserControl
    {
        public ExportView()
        {
            InitializeComponent();
            // Each page instance creates its own view model; none is shared.
            DataContext = new ExportViewModel();
        }
    }
}
