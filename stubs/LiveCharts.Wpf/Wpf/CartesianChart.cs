// Stand-in for LiveCharts' LiveCharts.Wpf.CartesianChart. The chart renderer is not rebuilt: the control
// holds the series it is bound to and draws nothing.
using System.Windows;
using System.Windows.Controls;

namespace LiveCharts.Wpf
{
    public class CartesianChart : Control
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(SeriesCollection), typeof(CartesianChart), new PropertyMetadata(null));

        public SeriesCollection Series
        {
            get { return (SeriesCollection)this.GetValue(SeriesProperty); }
            set { this.SetValue(SeriesProperty, value); }
        }
    }
}
