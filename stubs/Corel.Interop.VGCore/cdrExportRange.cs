// Stand-in for CorelDRAW's interop enum cdrExportRange (what an export covers): the values the plug-in uses.
namespace Corel.Interop.VGCore
{
    public enum cdrExportRange
    {
        cdrSelection
    }
}
