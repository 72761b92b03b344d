using System.Collections.Generic;
using System.Windows;

namespace DrareriaShared.UI.Controls
{
    /// <summary>The side windows that open beside the toolbox; a click in the toolbox collapses them.</summary>
    public sealed class ViewSideWindowManager
    {
        private readonly List<Window> _windows = new List<Window>();

        public static ViewSideWindowManager Instance { get; } = new ViewSideWindowManager();

        public void Register(Window window)
        {
            if (window == null || _windows.Contains(window)) return;
            _windows.Add(window);
            window.Closed += (s, e) => _windows.Remove(window);
        }

        public void CollapseSideWindows()
        {
            foreach (var window in _windows.ToArray())
            {
                if (window.IsVisible) window.Hide();
            }
        }
    }
}
