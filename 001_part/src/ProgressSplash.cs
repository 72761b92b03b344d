using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using Forms = System.Windows.Forms;
using System.Xml.XPath;
using System.Web.Script.Serialization;

/// <summary>
/// A borderless, transparent, topmost splash that stays open at least 3000 ms from construction.
/// </summary>
internal sealed class ProgressSplash : Window
{
    private readonly TextBlock messageText;
    private readonly ProgressBar progressBar;
    private readonly DateTime shownAt;

    public ProgressSplash()
    {
        this.WindowStyle = WindowStyle.None;
        // WPF only accepts AllowsTransparency together with WindowStyle.None, set just above, and
        // only before the window is shown.
        this.AllowsTransparency = true;
        this.Background = Brushes.Transparent;
        this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        this.ShowInTaskbar = false;
        this.Topmost = true;
        this.Width = 400;
        this.Height = 160;
        this.ResizeMode = ResizeMode.NoResize;

        // The rounded card is the only painted area, so the transparent window lets its corners
        // show through.
        Border _card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(240, 244, 248)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(208, 215, 222)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(24)
        };

        StackPanel _layout = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };

        TextBlock _title = new TextBlock
        {
            Text = CallerGuard.dw(-778267901),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(31, 35, 40)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };

        this.messageText = new TextBlock
        {
            Text = CallerGuard.dw(-778267854),
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(101, 109, 118)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16)
        };

        this.progressBar = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 4,
            Foreground = new SolidColorBrush(Color.FromRgb(9, 105, 218)),
            Background = new SolidColorBrush(Color.FromRgb(208, 215, 222)),
            BorderThickness = new Thickness(0)
        };

        _layout.Children.Add(_title);
        _layout.Children.Add(this.messageText);
        _layout.Children.Add(this.progressBar);
        _card.Child = _layout;
        this.Content = _card;

        // The minimum display time counts from construction, not from Show, so any delay before
        // showing uses part of it.
        this.shownAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Callable from another thread: Invoke runs the update synchronously on the window's
    /// dispatcher, and the caller waits for it.
    /// </summary>
    public void UpdateMessage(string message, bool indeterminate)
    {
        this.Dispatcher.Invoke(() =>
        {
            this.messageText.Text = message;
            this.progressBar.IsIndeterminate = indeterminate;
        });
    }

    /// <summary>
    /// Example: after 1200 ms a timer closes the window 1800 ms later, while after 3500 ms it
    /// closes at once.
    /// </summary>
    public void CloseAfterMinimumDelay()
    {
        int _elapsedMs = (int)(DateTime.UtcNow - this.shownAt).TotalMilliseconds;
        int _remainingMs = Math.Max(0, 3000 - _elapsedMs);

        if (_remainingMs > 0)
        {
            // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so this
            // should be called on the window's UI thread.
            DispatcherTimer _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(_remainingMs)
            };
            _timer.Tick += (_, __) =>
            {
                // Stopping first makes the timer fire only once.
                _timer.Stop();
                this.Dispatcher.Invoke(() => this.Close());
            };
            _timer.Start();
            return;
        }

        this.Dispatcher.Invoke(() => this.Close());
    }
}
