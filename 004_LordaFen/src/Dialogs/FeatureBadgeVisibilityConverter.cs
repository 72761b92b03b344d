/*
 * Decides a badge's visibility from a feature name and a with-video flag, leaving the actual rule
 * to FeatureBadgeVisibility.ShouldShow.
 */
using System.Windows;
using System.Windows.Data;

namespace Dialogs
{
    /// <summary>
    /// 多值绑定：第一个值为特性名，第二个值为是否附带视频；满足显示条件时返回 Visible，否则 Collapsed。
    /// </summary>
    internal sealed class FeatureBadgeVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or short arrays are tolerated. A missing first value becomes null, and a
            // missing or non-bool second value counts as false: {"X", "yes"} gives withVideo
            // false.
            var feature = values != null && values.Length > 0 ? values[0] as string : null;
            var withVideo = values != null && values.Length > 1 && values[1] is bool b && b;
            return LordaFen.Common.FeatureBadgeVisibility.ShouldShow(feature, withVideo) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
