// Stand-in for CorelDRAW's interop class ActiveView: what part of the page a window shows.
namespace Corel.Interop.VGCore
{
    public class ActiveView
    {
        internal ActiveView()
        {
        }

        /// <summary>Zooms to the selection; the in-memory application shows nothing, so there is no view to move.</summary>
        public void ToFitSelection()
        {
        }
    }
}
