// Stand-in for CorelDRAW's interop enum cdrUnit (the unit of a document's coordinates): the values the plug-in uses.
namespace Corel.Interop.VGCore
{
    public enum cdrUnit
    {
        cdrInch,
        cdrMillimeter
    }
}
