/*
 * Computes where and how large a window should be inside a given work area without touching any
 * window. Center returns a rounded top-left point, and Fit clamps a requested size and a minimum
 * size to the work area.
 */
using System;
using System.Windows;

namespace LordaFen.Utils
{
    /// <summary>
    /// 窗口自动居中策略 — 纯计算，无副作用。
    /// 调用方负责传入工作区与窗口尺寸，方法只返回坐标。
    /// </summary>
    public static class WindowCenterPolicy
    {
        public static Point Center(Rect workArea, Size windowSize)
        {
            double x = workArea.Left + (workArea.Width - windowSize.Width) / 2;
            double y = workArea.Top + (workArea.Height - windowSize.Height) / 2;
            // Example: Left 0, width 1920 and window width 800 give x = 560. A window wider than
            // the area is pinned to Left, keeping its top-left corner on screen.
            if (x < workArea.Left) x = workArea.Left;
            if (y < workArea.Top) y = workArea.Top;
            return new Point(Math.Round(x), Math.Round(y));
        }

        public static FittedWindowSize Fit(Rect workArea, Size windowSize, Size minSize)
        {
            // A NaN or tiny work area (under 320×200) returns both inputs unchanged.
            if (double.IsNaN(workArea.Width) || double.IsNaN(workArea.Height) || workArea.Width < 320 || workArea.Height < 200)
            {
                return new FittedWindowSize { Size = windowSize, MinSize = minSize };
            }

            double maxWidth = workArea.Width;
            double maxHeight = workArea.Height;
            // A NaN, infinite or non-positive dimension takes the full work-area size. The minimum
            // is then clamped between 0 and the fitted size.
            double targetWidth = IsMeasurable(windowSize.Width) ? windowSize.Width : maxWidth;
            double targetHeight = IsMeasurable(windowSize.Height) ? windowSize.Height : maxHeight;
            Size fittedSize = new(Math.Min(targetWidth, maxWidth), Math.Min(targetHeight, maxHeight));
            return new FittedWindowSize
            {
                Size = fittedSize,
                MinSize = new Size(Math.Min(Math.Max(0, minSize.Width), fittedSize.Width), Math.Min(Math.Max(0, minSize.Height), fittedSize.Height))
            };
        }

        private static bool IsMeasurable(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
        }
    }
}
