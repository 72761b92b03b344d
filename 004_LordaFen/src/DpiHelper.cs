using System.Windows;
using System.Windows.Media;

/// <summary>
/// Device pixels per DIP of a window or visual; 1 while it has no presentation source.
/// </summary>
internal static class DpiHelper
{
    public struct DpiScale
    {
        public DpiScale(double x, double y)
        {
            ScaleX = x;
            ScaleY = y;
        }

        public double ScaleX { get; }
        public double ScaleY { get; }
    }

    public static DpiScale GetDpiScale(Visual visual)
    {
        PresentationSource source = visual == null ? null : PresentationSource.FromVisual(visual);
        if (source?.CompositionTarget == null)
        {
            return new DpiScale(1.0, 1.0);
        }
        Matrix m = source.CompositionTarget.TransformToDevice;
        return new DpiScale(m.M11, m.M22);
    }
}
