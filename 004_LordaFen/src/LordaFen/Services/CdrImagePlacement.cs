/*
 * Image file placement: path, display name, size in millimetres and X/Y alignment.
 */
namespace LordaFen.Services;

public struct CdrImagePlacement
{
    public string FilePath;
    public string DisplayName;
    public double WidthMm;
    public double HeightMm;
    public double AlignX;
    public double AlignY;
}
