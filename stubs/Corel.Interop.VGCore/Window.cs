// Stand-in for CorelDRAW's interop class Window: a document window, with its view.
namespace Corel.Interop.VGCore
{
    public class Window
    {
        internal Window()
        {
            this.ActiveView = new ActiveView();
        }

        public ActiveView ActiveView { get; }

        /// <summary>Redraws the window; the in-memory application draws nothing.</summary>
        public void Refresh()
        {
        }
    }
}
