using System;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// The store window's static hooks, which the shell uses before the module is loaded: the
    /// ready callbacks, the pending route and the current window.
    /// </summary>
    internal sealed partial class SelroNexWindowViewModel
    {
        /// <summary>
        /// These statics are shared by every window instance; the last SetCurrent or
        /// SetPendingRoute call wins.
        /// </summary>
        private static Action _readyCallbacks;
        private static string _pendingRoute;
        private static SelroNexWindowViewModel _current;

        public static void AddReadyCallback(Action callback)
        {
            _readyCallbacks += callback;
        }

        public static void RemoveReadyCallback(Action callback)
        {
            _readyCallbacks -= callback;
        }

        public static string GetPendingRoute()
        {
            return _pendingRoute;
        }

        public static void SetPendingRoute(string pageKey)
        {
            _pendingRoute = pageKey;
        }

        public static SelroNexWindowViewModel GetCurrent()
        {
            return _current;
        }

        private static void SetCurrent(SelroNexWindowViewModel current)
        {
            _current = current;
        }
    }
}
