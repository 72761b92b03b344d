// Stand-in for LiveCharts' LiveCharts.Wpf.LineSeries: a titled line of values with its pen and fill.
// The chart draws nothing, so the series only holds what it is given.
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    public class LineSeries
    {
        public string Title { get; set; }

        public object Values { get; set; }

        public Brush Stroke { get; set; }

        public Brush Fill { get; set; }
    }
}
