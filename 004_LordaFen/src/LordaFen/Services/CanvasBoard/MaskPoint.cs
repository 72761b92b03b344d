/*
 * Value type for one mask point, serialised as "x"/"y"; its text form joins the formatted X and Y
 * with StringTable entries.
 */
using Newtonsoft.Json;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>蒙版笔画上的一个点（图片像素坐标系，左上为原点）。</summary>
    public struct MaskPoint
    {
        public MaskPoint(double x, double y)
            : this()
        {
            X = x;
            Y = y;
        }

        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        public override string ToString()
        {
            return X.ToString(StringTable.bgg(-533200539)) + StringTable.bgg(-533198094) + Y.ToString(StringTable.bgg(-533200539));
        }
    }
}
