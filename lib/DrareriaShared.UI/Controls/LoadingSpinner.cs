using System.Windows;
using System.Windows.Controls;

namespace DrareriaShared.UI.Controls
{
    /// <summary>A busy indicator: an endless progress bar, shown only while <see cref="IsActive"/>.</summary>
    public class LoadingSpinner : ProgressBar
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(LoadingSpinner), new PropertyMetadata(true, OnIsActiveChanged));

        public LoadingSpinner()
        {
            IsIndeterminate = true;
            MinWidth = 48;
            Height = 4;
        }

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var spinner = (LoadingSpinner)d;
            bool active = (bool)e.NewValue;
            spinner.IsIndeterminate = active;
            spinner.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
