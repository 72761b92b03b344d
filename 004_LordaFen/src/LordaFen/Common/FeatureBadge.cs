/*
 * Defines two WPF attached properties, badge Text and CornerRadius, with the usual static get and
 * set accessors. Both are registered with the Inherits flag. A value set on a container therefore
 * flows down to descendant elements unless one of them sets its own.
 */
using System.Windows;

namespace LordaFen.Common
{
    public static class FeatureBadge
    {
        /// <summary>
        /// Text defaults to null, which FeatureBadgeVisibility treats as no badge.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text", typeof(string), typeof(FeatureBadge),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// Corner radius defaults to a uniform 12.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(FeatureBadge),
                new FrameworkPropertyMetadata(new CornerRadius(12), FrameworkPropertyMetadataOptions.Inherits));

        public static void SetText(DependencyObject element, string value)
        {
            element.SetValue(TextProperty, value);
        }

        public static string GetText(DependencyObject element)
        {
            return (string)element.GetValue(TextProperty);
        }

        public static void SetCornerRadius(DependencyObject element, CornerRadius value)
        {
            element.SetValue(CornerRadiusProperty, value);
        }

        public static CornerRadius GetCornerRadius(DependencyObject element)
        {
            return (CornerRadius)element.GetValue(CornerRadiusProperty);
        }
    }
}
