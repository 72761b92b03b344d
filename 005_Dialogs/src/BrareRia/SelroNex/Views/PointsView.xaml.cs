using System.Windows.Controls;

namespace BrareRia.SelroNex.Views
{
    /// <summary>The store's points page: balance, the usage list and the staff ranking (PointsViewModel).</summary>
    internal sealed partial class PointsView : UserControl
    {
        public PointsView()
        {
            InitializeComponent();
        }
    }
}
