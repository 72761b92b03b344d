// Stand-in for CorelDRAW's interop enum cdrShapeType (the kind of a shape): the values the plug-in uses.
namespace Corel.Interop.VGCore
{
    public enum cdrShapeType
    {
        cdrEllipseShape,
        cdrCurveShape,
        cdrBitmapShape,
        cdrGroupShape
    }
}
