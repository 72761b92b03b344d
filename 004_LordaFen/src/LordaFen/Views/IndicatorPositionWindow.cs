/*
 * A small floating panel with up and down buttons. Each button passes a nudge of -30 or +30 to the
 * callback that the owner places in OnNudge. The close button fades the window out and then closes
 * it, and both fades animate Opacity over 150 ms.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace LordaFen.Views
{
    /// <summary>
    /// 悬浮指示点坐标调节浮窗
    /// </summary>
    public partial class IndicatorPositionWindow
    {
        /// <summary>
        /// While no callback is set, the up and down buttons do nothing. The sign of the value
        /// carries the direction, negative for up.
        /// </summary>
        public Action<double> OnNudge { get; set; }

        public IndicatorPositionWindow()
        {
            InitializeComponent();
        }

        private void BtnUp_Click(object sender, RoutedEventArgs e)
        {
            OnNudge?.Invoke(-30);
        }

        private void BtnDown_Click(object sender, RoutedEventArgs e)
        {
            OnNudge?.Invoke(30);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            FadeOutAndClose();
        }

        public void FadeIn()
        {
            Opacity = 0;
            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(OpacityProperty, fadeIn);
        }
        
        public void FadeOutAndClose()
        {
            // Starting from the current Opacity keeps the fade continuous if it begins before the
            // fade-in has finished.
            var fadeOut = new DoubleAnimation
            {
                From = Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOut.Completed += (sender, args) =>
            {
                // The window closes only after the fade completes. Any exception from Close is
                // ignored.
                try { Close(); } catch { }
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }
    }
}
