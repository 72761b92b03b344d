/*
 * Flashes a Border by animating its opacity from 0 to 1 and back, twice; each half-swing lasts 150
 * ms, so one flash takes about 600 ms.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

/// <summary>
/// 边框闪烁动画
/// </summary>
internal static class BorderFader
{
    public static void FadeIn(Border border)
    {
        if (border == null)
        {
            return;
        }

        // Passing null removes any running opacity animation, so a repeated call restarts the
        // flash from 0.
        border.BeginAnimation(UIElement.OpacityProperty, null);
        border.Opacity = 0;

        DoubleAnimation animation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(150),
            AutoReverse = true,
            RepeatBehavior = new RepeatBehavior(2),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        border.BeginAnimation(UIElement.OpacityProperty, animation);
    }
}
