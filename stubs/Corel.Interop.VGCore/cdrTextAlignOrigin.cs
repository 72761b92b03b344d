// Stand-in for CorelDRAW's interop enum cdrTextAlignOrigin (what AlignToPoint measures text by): the values the plug-in uses.
namespace Corel.Interop.VGCore
{
    public enum cdrTextAlignOrigin
    {
        cdrTextAlignBoundingBox
    }
}
