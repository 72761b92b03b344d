using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DrareriaShared.UI.Controls
{
    /// <summary>
    /// A dialog's title row: the title, and a close button while <see cref="CanClose"/> is set.
    /// Dragging the row moves the window.
    /// </summary>
    public class SelroNexTitleBar : UserControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(SelroNexTitleBar), new PropertyMetadata(string.Empty, OnTitleChanged));

        public static readonly DependencyProperty CanCloseProperty = DependencyProperty.Register(
            nameof(CanClose), typeof(bool), typeof(SelroNexTitleBar), new PropertyMetadata(true, OnCanCloseChanged));

        private readonly TextBlock _title = new TextBlock { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
        private readonly Button _close = new Button { Content = "✕", Width = 36, Height = 32, Background = null, BorderThickness = new Thickness(0) };

        public SelroNexTitleBar()
        {
            var panel = new DockPanel { Height = 36, Background = System.Windows.Media.Brushes.Transparent };
            DockPanel.SetDock(_close, Dock.Right);
            panel.Children.Add(_close);
            panel.Children.Add(_title);
            Content = panel;
            _close.Click += (s, e) => Window.GetWindow(this)?.Close();
            panel.MouseLeftButtonDown += OnDrag;
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public bool CanClose
        {
            get => (bool)GetValue(CanCloseProperty);
            set => SetValue(CanCloseProperty, value);
        }

        private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SelroNexTitleBar)d)._title.Text = e.NewValue as string ?? string.Empty;
        }

        private static void OnCanCloseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SelroNexTitleBar)d)._close.IsEnabled = (bool)e.NewValue;
        }

        private void OnDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            var window = Window.GetWindow(this);
            if (window != null && window.WindowState == WindowState.Normal) window.DragMove();
        }
    }
}
