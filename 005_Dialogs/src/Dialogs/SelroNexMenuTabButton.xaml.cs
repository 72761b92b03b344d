using System.Windows.Controls;

namespace Dialogs
{
    /// <summary>
    /// 빈 사용자 컨트롤
    /// </summary>
    public sealed partial class PlaceholderView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// PlaceholderView 초기화
        /// </summary>
        public PlaceholderView()
        {
            // This only loads the XAML; the control has no logic of its own.
            this.InitializeComponent();
        }
    }
}
