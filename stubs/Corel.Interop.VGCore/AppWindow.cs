// Stand-in for CorelDRAW's interop class AppWindow: the host's main window. The in-memory application has
// no window, so its handle is 0 and the plug-in's windows get no native owner.
namespace Corel.Interop.VGCore
{
    public class AppWindow
    {
        public int Handle => 0;
    }
}
