/// <summary>
/// What ImageMetadataReader reads from an image file: pixel size, resolution per inch and EXIF
/// orientation (1 to 8). The remaining fields are the order data an image
/// can carry (a physical size in mm, its units, the product, material and store it was quoted
/// for); plain images carry none and leave them null.
/// </summary>
internal sealed class ImageInfo
{
    public int PixelWidth;
    public int PixelHeight;
    public double? DpiX;
    public double? DpiY;
    public int Orientation = 1;
    public double? fti;
    public double? ftj;
    public double? ftk;
    public double? ftl;
    public string ftm;
    public string ftn;
    public string fto;
    public string ftp;
    public string ftq;
    public string ftr;
    public string fts;
    public string ftt;
}
