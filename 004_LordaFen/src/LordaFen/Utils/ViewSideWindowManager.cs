using System.Windows;
using LordaFen.Views;

namespace LordaFen.Utils
{
    /// <summary>
    /// The side windows of the toolbox are the windows it owns (pickers, hints, bubbles opened
    /// beside it). A press in the toolbox collapses them.
    /// </summary>
    public sealed class ViewSideWindowManager
    {
        public static ViewSideWindowManager Instance { get; } = new ViewSideWindowManager();

        private ViewSideWindowManager()
        {
        }

        public void CollapseSideWindows()
        {
            var toolbox = CoraToolBoxView.Current;
            if (toolbox == null)
            {
                return;
            }
            foreach (Window window in toolbox.OwnedWindows)
            {
                if (window.IsVisible)
                {
                    window.Hide();
                }
            }
        }
    }
}
