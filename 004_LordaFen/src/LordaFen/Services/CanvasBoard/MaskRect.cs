/*
 * Bounding box of a mask stroke, serialised under "x", "y", "w", "h". Right and Bottom are derived
 * from position plus size and are what MaskGeometry uses for range checks and sampling limits.
 */
using Newtonsoft.Json;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>蒙版外接矩形（图片像素坐标系，左上为原点）。</summary>
    public struct MaskRect
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("w")]
        public double Width { get; set; }

        [JsonProperty("h")]
        public double Height { get; set; }

        /// <summary>
        /// Derived rather than stored, so Right is always X + Width; a negative width puts Right
        /// left of X, which IsEmpty reports.
        /// </summary>
        public double Right
        {
            get { return X + Width; }
        }

        public double Bottom
        {
            get { return Y + Height; }
        }

        /// <summary>宽或高不为正时视为空矩形。</summary>
        public bool IsEmpty
        {
            // default(MaskRect) has zero size and is therefore empty; GetBounds returns it for a
            // shape without points.
            get { return Width <= 0 || Height <= 0; }
        }

        public override string ToString()
        {
            return StringTable.bgg(-533200532)
                + X.ToString(StringTable.bgg(-533200539))
                + StringTable.bgg(-533198094)
                + Y.ToString(StringTable.bgg(-533200539))
                + StringTable.bgg(-533200556)
                + Width.ToString(StringTable.bgg(-533200539))
                + StringTable.bgg(-533200548)
                + Height.ToString(StringTable.bgg(-533200539))
                + StringTable.bgg(-533200572);
        }
    }
}
