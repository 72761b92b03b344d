using System.Windows.Controls;

namespace LordaFen.Views
{
    /// <summary>
    /// 尺寸标注：按选项为选中对象标注尺寸或清除标注。
    /// </summary>
    public partial class AnnotationView : UserControl
    {
        public AnnotationView()
        {
            InitializeComponent();
            // Each view instance creates its own options view model; none is shared.
            DataContext = new AnnotationOptionsViewModel();
        }
    }
}
