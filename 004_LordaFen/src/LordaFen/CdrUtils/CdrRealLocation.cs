/*
 * A rectangle given as double x, y, width and height.
 */
namespace LordaFen.CdrUtils
{
    public class CdrRealLocation
    {
        public double x { get; set; }
        public double y { get; set; }
        public double width { get; set; }
        public double height { get; set; }
    }
}
