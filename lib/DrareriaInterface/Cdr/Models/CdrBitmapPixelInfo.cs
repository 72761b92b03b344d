namespace DrareriaInterface.Cdr.Models
{
    /// <summary>Exact pixel size of the selected bitmap.</summary>
    public class CdrBitmapPixelInfo
    {
        public int PixelWidth { get; set; }

        public int PixelHeight { get; set; }

        public int DpiX { get; set; }

        public int DpiY { get; set; }

        public bool IsTransparent { get; set; }
    }
}
