/*
 * Turns a colour string such as #8800BFFF into a SolidColorBrush for one-way WPF bindings. Any
 * value that is not a non-blank string falls back to the shared transparent brush.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Dialogs
{
    /// <summary>
    /// 将 #8800BFFF 这类颜色字符串直接转为 Brush；为空或解析失败时返回透明画刷。
    /// </summary>
    internal sealed class ColorStringToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = value as string;
            if (string.IsNullOrWhiteSpace(s))
                return Brushes.Transparent;
            try
            {
                // A parse failure throws, and the catch below turns it into the transparent brush
                // rather than letting the binding fail.
                var c = (Color)ColorConverter.ConvertFromString(s);
                return new SolidColorBrush(c);
            }
            catch
            {
                return Brushes.Transparent;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
