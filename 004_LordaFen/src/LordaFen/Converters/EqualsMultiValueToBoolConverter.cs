/*
 * Returns true when the first two multi-binding values give the same text ignoring case, for
 * example 5 and "5", or "Dark" and "dark". Any values beyond the second are ignored.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LordaFen.Converters
{
    /// <summary>
    /// 多绑定等值判断：若前两个绑定值的字符串形式相等（忽略大小写）返回 <c>true</c>，否则 <c>false</c>。
    /// 少于两个值时返回 <c>false</c>；不支持反向转换。
    /// </summary>
    public sealed class EqualsMultiValueToBoolConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2) return false;
            // A null value compares as an empty string, so null and "" count as equal.
            string a = values[0] == null ? string.Empty : values[0].ToString();
            string b = values[1] == null ? string.Empty : values[1].ToString();
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
