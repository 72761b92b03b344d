// Stand-in for CorelDRAW's interop enum cdrAlignType (the edge that AlignToPoint puts on the point): the values the plug-in uses.
namespace Corel.Interop.VGCore
{
    public enum cdrAlignType
    {
        cdrAlignLeft,
        cdrAlignBottom
    }
}
