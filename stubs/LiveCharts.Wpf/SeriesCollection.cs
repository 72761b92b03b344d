// Stand-in for LiveCharts' SeriesCollection: the series a chart is bound to.
using System.Collections.ObjectModel;

namespace LiveCharts
{
    public class SeriesCollection : ObservableCollection<object>
    {
    }
}
