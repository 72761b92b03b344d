// Stand-in for LiveCharts' ChartValues<T>: the values of one series, in order.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LiveCharts
{
    public class ChartValues<T> : ObservableCollection<T>
    {
        public ChartValues()
        {
        }

        public ChartValues(IEnumerable<T> values)
            : base(values)
        {
        }
    }
}
