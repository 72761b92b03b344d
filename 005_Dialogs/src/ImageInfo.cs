/// <summary>
/// What ImageMetadataReader reads from an image file: pixel size (ftc × ftd), resolution per inch
/// (fte × ftf) and EXIF orientation (ftg, 1 to 8). The remaining fields are the order data an image
/// can carry (a physical size in mm, its units, the product, material and store it was quoted
/// for); plain images carry none and leave them null.
/// </summary>
internal sealed class ImageInfo
{
    public int ftc;
    public int ftd;
    public double? fte;
    public double? ftf;
    public int ftg = 1;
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
