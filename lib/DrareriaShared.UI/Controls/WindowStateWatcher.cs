using System.Collections.Generic;
using System.Windows;

namespace DrareriaShared.UI.Controls
{
    /// <summary>
    /// Keeps a window's size, place and maximized state while the program runs: a window of the
    /// same type opens again where the last one was closed.
    /// </summary>
    public sealed class WindowStateWatcher
    {
        private static readonly Dictionary<string, (Rect bounds, WindowState state)> Saved = new Dictionary<string, (Rect, WindowState)>();
        private readonly Window _window;

        private WindowStateWatcher(Window window)
        {
            _window = window;
            if (Saved.TryGetValue(Key, out var last))
            {
                _window.WindowStartupLocation = WindowStartupLocation.Manual;
                _window.Left = last.bounds.Left;
                _window.Top = last.bounds.Top;
                _window.Width = last.bounds.Width;
                _window.Height = last.bounds.Height;
                _window.WindowState = last.state == WindowState.Minimized ? WindowState.Normal : last.state;
            }
            _window.Closing += (s, e) => Saved[Key] = (_window.RestoreBounds, _window.WindowState);
        }

        private string Key => _window.GetType().FullName;

        public static WindowStateWatcher Attach(Window window) => window == null ? null : new WindowStateWatcher(window);
    }
}
