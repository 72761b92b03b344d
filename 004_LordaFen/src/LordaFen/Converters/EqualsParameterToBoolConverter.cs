/*
 * Turns a bound value into a bool by comparing its text with the ConverterParameter, ignoring
 * case. In the reverse direction, it writes the parameter text to the source when the target
 * becomes true.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LordaFen.Converters
{
    /// <summary>
    /// 按 ConverterParameter 比较（忽略大小写）；相等 → true；双向。
    /// 反向：true → 参数字符串，否则不更新源。
    /// </summary>
    public sealed class EqualsParameterToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string s = value == null ? string.Empty : value.ToString();
            string p = parameter == null ? string.Empty : parameter.ToString();
            return string.Equals(s, p, StringComparison.OrdinalIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // False, or any non-bool, returns Binding.DoNothing, so the binding leaves the source
            // unchanged. True with a null parameter writes null.
            if (value is bool && (bool)value)
            {
                return parameter == null ? null : parameter.ToString();
            }
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
