// Stand-in for CorelDRAW's interop enum cdrImageType (the colour model of a bitmap): the values the plug-in uses.
namespace Corel.Interop.VGCore
{
    public enum cdrImageType
    {
        cdrRGBColorImage,
        cdrGrayscaleImage,
        cdrCMYKColorImage
    }
}
