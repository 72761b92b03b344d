using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// A named date range for the list filters. "全部" has no range: both ends stay at their default.
    /// </summary>
    public class TimePreset : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Key { get; set; }

        public string Name { get; set; }

        public DateTime From { get; set; }

        public DateTime To { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the current value again raises no event.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>全部, today, yesterday, last 7 days, this month, last month; "全部" is selected.</summary>
        public static List<TimePreset> Defaults()
        {
            var list = DefaultsWithoutLastMonth();
            DateTime monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Last month runs from its first day to one tick before this month starts. In March
            // that is 1 Feb 00:00 to the last tick of February, and in January it rolls back to
            // December.
            list.Add(new TimePreset { Key = "lastMonth", Name = "上月", From = monthStart.AddMonths(-1), To = monthStart.AddTicks(-1) });
            return list;
        }

        public static List<TimePreset> DefaultsWithoutLastMonth()
        {
            // Ranges are fixed from the local clock when the list is built, so a list kept past
            // midnight keeps the old days.
            DateTime today = DateTime.Today;
            // Ends are inclusive, up to one tick before the next midnight.
            DateTime endOfToday = today.AddDays(1).AddTicks(-1);
            return new List<TimePreset>
            {
                new TimePreset { Key = "all", Name = "全部", IsSelected = true },
                new TimePreset { Key = "today", Name = "今天", From = today, To = endOfToday },
                new TimePreset { Key = "yesterday", Name = "昨天", From = today.AddDays(-1), To = today.AddTicks(-1) },
                new TimePreset { Key = "last7Days", Name = "近7天", From = today.AddDays(-6), To = endOfToday },
                new TimePreset { Key = "thisMonth", Name = "本月", From = new DateTime(today.Year, today.Month, 1), To = endOfToday }
            };
        }
    

        public string Id => Key;
}
}
