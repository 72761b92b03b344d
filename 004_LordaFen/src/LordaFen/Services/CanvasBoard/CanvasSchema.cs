namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// A point in board coordinates, independent of WPF so the model and its tests never reference a
    /// WPF type.
    /// </summary>
    public struct CanvasPoint
    {
        public double X;
        public double Y;

        public CanvasPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public override string ToString()
        {
            // The invariant culture keeps the decimal point fixed regardless of the user's locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, StringTable.bgg(-533198342), X, Y);
        }
    }

    /// <summary>
    /// Axis-aligned rectangle in board coordinates, independent of WPF.
    /// </summary>
    public struct CanvasRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;

        public CanvasRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double Right
        {
            get { return X + Width; }
        }

        public double Bottom
        {
            get { return Y + Height; }
        }

        public double CenterX
        {
            get { return X + Width / 2; }
        }

        public double CenterY
        {
            get { return Y + Height / 2; }
        }

        public bool IsEmpty
        {
            // A zero width or height counts as empty, as do negative sizes.
            get { return Width <= 0 || Height <= 0; }
        }

        /// <summary>True when the point lies inside or on an edge.</summary>
        public bool Contains(double px, double py)
        {
            // Edges are inclusive, so a point exactly on Right or Bottom is inside.
            return px >= X && px <= Right && py >= Y && py <= Bottom;
        }

        /// <summary>
        /// True when the rectangles overlap or lie within <paramref name="margin"/> of each other on both
        /// axes; an empty rectangle intersects nothing.
        /// </summary>
        public bool Intersects(CanvasRect other, double margin)
        {
            if (IsEmpty) return false;
            // Example: spans 0..10 and 12..20 with margin 2 count as intersecting, but with margin
            // 1 they do not.
            return X <= other.Right + margin && Right >= other.X - margin
                && Y <= other.Bottom + margin && Bottom >= other.Y - margin;
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                StringTable.bgg(-533198356), X, Y, Width, Height);
        }
    }
}
