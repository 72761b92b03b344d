using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DrareriaShared.UI
{
    /// <summary>Menu entries with an icon: a path geometry ("M…") or a Segoe MDL2 glyph.</summary>
    public static class SelroNexIcons
    {
        public static MenuItem IconMenuItem(string header, string icon, Action onClick)
        {
            var item = new MenuItem { Header = header, Icon = CreateIcon(icon) };
            // A null onClick leaves the item with no Click handler.
            if (onClick != null) item.Click += (s, e) => onClick();
            return item;
        }

        public static MenuItem IconMenuItem(string header, string icon, ICommand command, object parameter, bool isEnabled)
        {
            return new MenuItem
            {
                Header = header,
                Icon = CreateIcon(icon),
                Command = command,
                CommandParameter = parameter,
                IsEnabled = isEnabled
            };
        }

        private static UIElement CreateIcon(string icon)
        {
            // An empty icon gives a null Icon, so the menu item shows none.
            if (string.IsNullOrEmpty(icon)) return null;
            // A leading M or m is read as path data; text that fails to parse falls through to a
            // glyph.
            if (icon[0] == 'M' || icon[0] == 'm')
            {
                try
                {
                    // A fixed 14×14 box with uniform stretch lets any path scale to fit while
                    // keeping its aspect.
                    return new Path { Data = Geometry.Parse(icon), Fill = SystemColors.ControlTextBrush, Stretch = Stretch.Uniform, Width = 14, Height = 14 };
                }
                catch (FormatException) { }
            }
            return new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14 };
        }
    }
}
