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
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
        public double ScaleX => X;
        public double ScaleY => Y;
        public double DpiScaleX => X;
        public double DpiScaleY => Y;
        public double UnitToPxX => X;
        public double UnitToPxY => Y;
    }

    public static DpiScale FromVisual(Visual visual)
    {
        PresentationSource source = visual == null ? null : PresentationSource.FromVisual(visual);
        if (source?.CompositionTarget == null)
        {
            return new DpiScale(1.0, 1.0);
        }
        Matrix m = source.CompositionTarget.TransformToDevice;
        return new DpiScale(m.M11, m.M22);
    }

    public static DpiScale GetDpiScale(Window window) => FromVisual(window);

    public static DpiScale GetScale(Window window) => FromVisual(window);

    public static DpiScale GetDpi(Window window) => FromVisual(window);

    public static DpiScale GetDevicePerDipScale(Window window) => FromVisual(window);

    public static DpiScale GetForWindow(Window window) => FromVisual(window);
}
