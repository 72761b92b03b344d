using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using LiveCharts;
using LiveCharts.Wpf;
using DrareriaShared.UI.Models;

namespace BrareRia.SelroNex.ViewModels
{
    internal sealed partial class DashboardViewModel
    {
        /// <summary>
        /// Builds the trend chart from the daily points: the order count, and with the financial
        /// permission the turnover and the payments received, one label per day and one legend
        /// entry per line.
        /// </summary>
        private void CreateChartGroups(List<DailyTrendPoint> points)
        {
            points = points ?? new List<DailyTrendPoint>();
            var series = new SeriesCollection
            {
                CreateLine("订单数", points.Select(p => (double)p.OrderCount), Brushes.SteelBlue)
            };
            if (CanViewFinancial)
            {
                series.Add(CreateLine("营业额", points.Select(p => (double)p.Amount), Brushes.DarkOrange));
                series.Add(CreateLine("已收款", points.Select(p => (double)p.PaidAmount), Brushes.SeaGreen));
            }

            ChartSeries = series;
            ChartLabels = points.Select(p => p.Date).ToArray();
            ChartXAxisStep = Math.Max(1, points.Count / 7);
            ChartLegendItems = series.OfType<LineSeries>().Select(s => new LegendItem { Title = s.Title, Stroke = s.Stroke, Fill = s.Stroke, Series = s }).ToList();
            RaisePropertyChanged(nameof(ChartSeries));
            RaisePropertyChanged(nameof(ChartLabels));
            RaisePropertyChanged(nameof(ChartXAxisStep));
        }

        private static LineSeries CreateLine(string title, IEnumerable<double> values, Brush stroke)
        {
            return new LineSeries { Title = title, Values = new ChartValues<double>(values), Stroke = stroke, Fill = Brushes.Transparent };
        }
    }
}
