using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Controls
{
    /// <summary>
    /// Shows one banner at a time and moves to the next every few seconds; a click opens the
    /// banner's link. It hides itself while it has no banners.
    /// </summary>
    public class BannerCarousel : ContentControl
    {
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        private List<BannerItem> _items = new List<BannerItem>();
        private int _index;

        public BannerCarousel()
        {
            Visibility = Visibility.Collapsed;
            Cursor = Cursors.Hand;
            _timer.Tick += (s, e) => Show(_index + 1);
            MouseLeftButtonUp += OnClick;
            Unloaded += (s, e) => _timer.Stop();
        }

        public List<BannerItem> Items
        {
            get => _items;
            set
            {
                _items = value ?? new List<BannerItem>();
                Visibility = _items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                Show(0);
                if (_items.Count > 1) _timer.Start(); else _timer.Stop();
            }
        }

        private void Show(int index)
        {
            if (_items.Count == 0) { Content = null; return; }
            _index = index % _items.Count;
            var item = _items[_index];
            if (!string.IsNullOrEmpty(item.ImageUrl) && Uri.TryCreate(item.ImageUrl, UriKind.Absolute, out var uri))
            {
                Content = new Image { Source = new BitmapImage(uri), Stretch = Stretch.UniformToFill, ToolTip = item.Title };
            }
            else
            {
                Content = new TextBlock { Text = item.Title ?? string.Empty, Margin = new Thickness(8), TextTrimming = TextTrimming.CharacterEllipsis };
            }
        }

        private void OnClick(object sender, MouseButtonEventArgs e)
        {
            if (_items.Count == 0) return;
            string link = _items[_index].LinkUrl;
            if (string.IsNullOrEmpty(link)) return;
            try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }
}
