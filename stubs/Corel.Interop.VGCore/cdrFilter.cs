// Stand-in for CorelDRAW's interop enum cdrFilter (the file format of an import or export): the values the plug-in uses.
namespace Corel.Interop.VGCore
{
    public enum cdrFilter
    {
        cdrAutoSense,
        cdrJPEG,
        cdrPNG
    }
}
