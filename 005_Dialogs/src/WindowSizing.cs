/*
 * Gives a WPF window's normal-state size, taking restore bounds when it is maximized or minimized,
 * and checks a value against an optional minimum.
 */
using System.Windows;

internal static class WindowSizing
{
    public static Size GetWindowSize(Window window)
    {
        if (window == null)
            return new Size(0d, 0d);
        return ResolveWindowSize(window.WindowState, new Size(window.Width, window.Height), window.RestoreBounds);
    }

    internal static Size ResolveWindowSize(WindowState state, Size currentSize, Rect restoreBounds)
    {
        if (state == WindowState.Normal)
            return currentSize;
        // A non-normal state with empty restore bounds falls through to 0 by 0.
        if (!restoreBounds.IsEmpty)
            return new Size(restoreBounds.Width, restoreBounds.Height);
        return new Size(0d, 0d);
    }

    public static bool IsWithinLimit(double value, double minimum)
    {
        // For example, a value of 500 with a NaN minimum gives true, and 500 with a minimum of 600
        // gives false.
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0d)
            return false;
        if (double.IsNaN(minimum) || minimum <= 0d)
            return true;
        return value >= minimum;
    }
}
