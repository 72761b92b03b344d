// Stand-in for MaterialDesignThemes' PackIcon. The icon artwork is not rebuilt: the control draws the
// name of its Kind, shrunk to fit its box, in its Foreground.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

        static PackIcon()
        {
            WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16d));
            HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16d));
        }

        public PackIconKind Kind
        {
            get { return (PackIconKind)this.GetValue(KindProperty); }
            set { this.SetValue(KindProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (this.ActualWidth <= 0 || this.ActualHeight <= 0)
            {
                return;
            }
            FormattedText text = new FormattedText(this.Kind.ToString(), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(this.FontFamily, this.FontStyle, this.FontWeight, this.FontStretch), this.ActualHeight,
                this.Foreground ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            double scale = Math.Min(1d, this.ActualWidth / Math.Max(1d, text.Width));
            drawingContext.PushTransform(new ScaleTransform(scale, scale, 0, this.ActualHeight / 2));
            drawingContext.DrawText(text, new Point(0, (this.ActualHeight - text.Height) / 2));
            drawingContext.Pop();
        }
    }
}
