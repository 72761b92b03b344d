/*
 * Computes a single card width for a WrapPanel from multi-binding inputs. Each input is read by
 * GetDouble with its own fallback, and non-positive settings are reset to defaults. A column count
 * is then derived from the widest allowed card, and the result is floored to whole pixels. It
 * supports one-way bindings only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LordaFen.Converters
{
    /// <summary>
    /// WrapPanel 卡片响应式宽度转换器。输入下标：0 = availableWidth，1 = cardWidth，
    /// 2 = spacing，3 = baselineCardWidth，4 = hardMaxColumns，6 = entryMinWidth。
    /// 先按期望卡宽算出可排列数（不超过 hardMaxColumns）；只能单列时返回可用宽度，
    /// 多列放不下时按平均分配宽度向下取整，且不小于 entryMinWidth。
    /// 可用宽度无效时返回 cardWidth。
    /// </summary>
    public sealed class ResponsiveWrapCardWidthConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double availableWidth = GetDouble(values, 0, 0d);
            double cardWidth = GetDouble(values, 1, 360d);
            double spacing = GetDouble(values, 2, 10d);
            double baselineCardWidth = GetDouble(values, 3, 320d);
            // The input is floored and kept at 1 or more, so 2.7 allows two columns and 0 allows
            // one.
            int hardMaxColumns = (int)Math.Max(1, Math.Floor(GetDouble(values, 4, 4d)));
            double entryMinWidth = GetDouble(values, 6, 180d);
            if (availableWidth <= 0 || double.IsNaN(availableWidth) || double.IsInfinity(availableWidth))
            {
                return cardWidth;
            }
            if (cardWidth <= 0) cardWidth = 360;
            if (spacing < 0) spacing = 0;
            if (baselineCardWidth <= 0) baselineCardWidth = cardWidth;
            if (entryMinWidth <= 0) entryMinWidth = 180;
            double usableWidth = Math.Max(0d, availableWidth - spacing);
            double responsiveMax = Math.Max(entryMinWidth, Math.Max(cardWidth, baselineCardWidth));
            // Example: availableWidth 1000, cardWidth 360, spacing 10, baseline 320 and entryMin
            // 180 give usable 990, responsiveMax 360 and floor(1000 / 370) = 2 columns. Since 2 ×
            // 370 = 740 fits in 1000, the result is 360.
            int maxColumns = (int)Math.Floor((usableWidth + spacing) / (responsiveMax + spacing));
            if (maxColumns < 1) maxColumns = 1;
            if (maxColumns > hardMaxColumns) maxColumns = hardMaxColumns;

            if (maxColumns <= 1)
            {
                // A single column takes the whole usable width but never less than entryMinWidth.
                // With the same settings and availableWidth 700, floor(700 / 370) = 1, so the
                // result is floor(690) = 690.
                return Math.Floor(Math.Max(entryMinWidth, usableWidth));
            }
            double width = responsiveMax;
            if (maxColumns * (width + spacing) > availableWidth)
            {
                // Divides availableWidth evenly among the columns less one spacing each, then
                // keeps the result at entryMinWidth or above.
                double shareWidth = availableWidth / maxColumns - spacing;
                width = Math.Floor(Math.Max(entryMinWidth, shareWidth));
            }
            if (width <= 0 || double.IsNaN(width) || double.IsInfinity(width))
            {
                return cardWidth;
            }
            return Math.Floor(width);
        }

        /// <summary>
        /// Reverse conversion is not supported and throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        /// <summary>按下标从多绑定数组取 double；超界 / UnsetValue / 类型不符均回落默认值。</summary>

        private static double GetDouble(object[] values, int index, double fallback)
        {
            // Only double, float and int are taken directly; other numeric types such as decimal
            // or long get the fallback. Strings are parsed with the invariant culture and
            // NumberStyles.Any, so "1,200" reads as 1200.
            if (values == null || index < 0 || index >= values.Length) return fallback;
            object raw = values[index];
            if (raw == null || raw == DependencyProperty.UnsetValue) return fallback;
            if (raw is double) return (double)raw;
            if (raw is float) return (float)raw;
            if (raw is int) return (int)raw;
            string str = raw as string;
            if (str != null && double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
            {
                return parsed;
            }
            return fallback;
        }
    }
}
