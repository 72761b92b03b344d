/*
 * A guide bubble for the floating indicator that fades in and out by animating Opacity. Clicking
 * its two text labels raises Dismissed or AdjustRequested. Hovering a label turns it full white,
 * and leaving returns it to translucent white with alpha 0xB3. Neither click closes the bubble
 * itself; the owner decides, and closing goes through FadeOutAndClose, whose finished animation
 * calls Close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LordaFen.Views
{
    /// <summary>
    /// 悬浮指示点的引导气泡
    /// </summary>
    public partial class IndicatorGuideBubble
    {
        /// <summary>
        /// 关闭气泡（点击文字）事件
        /// </summary>
        public event EventHandler Dismissed;

        /// <summary>
        /// 调整坐标（点击呼出入口）事件
        /// </summary>
        public event EventHandler AdjustRequested;
        
        public IndicatorGuideBubble()
        {
            InitializeComponent();
        }
        
        public void FadeIn()
        {
            // The animation holds its final value of 1 after it completes, so the local value of 0
            // set here is never shown once the fade has run.
            Opacity = 0;
            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(OpacityProperty, fadeIn);
        }
        
        public void FadeOutAndClose()
        {
            // Reading Opacity gives the current animated value, so a fade-out started during the
            // fade-in continues from that point without a jump.
            var fadeOut = new DoubleAnimation
            {
                From = Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            // The completion handler is the same one used as DismissClick, so closing happens only
            // after the 200 ms fade ends.
            fadeOut.Completed += DismissClick;
            BeginAnimation(OpacityProperty, fadeOut);
        }
        
        private void CloseText_MouseEnter(object sender, MouseEventArgs e)
        {
            dismissLabel.Foreground = Brushes.White;
        }
        
        private void CloseText_MouseLeave(object sender, MouseEventArgs e)
        {
            dismissLabel.Foreground = new SolidColorBrush(Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF));
        }
        
        private void CloseText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click only notifies listeners; with no subscriber the bubble stays open.
            Dismissed?.Invoke(this, EventArgs.Empty);
        }
        
        private void AdjustText_MouseEnter(object sender, MouseEventArgs e)
        {
            adjustLabel.Foreground = Brushes.White;
        }
        
        private void AdjustText_MouseLeave(object sender, MouseEventArgs e)
        {
            adjustLabel.Foreground = new SolidColorBrush(Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF));
        }
        
        private void AdjustText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AdjustRequested?.Invoke(this, EventArgs.Empty);
        }

        private void DismissClick(object sender, EventArgs e)
        {
            // Any exception from Close is swallowed, so a failed close leaves the bubble open
            // without an error.
            try { Close(); } catch { }
        }
    }
}
