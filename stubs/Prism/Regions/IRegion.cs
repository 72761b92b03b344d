// Stand-in for Prism's Prism.Regions.IRegion: a named place in a window that shows one view at a time.
using System;
using System.Collections.Generic;

namespace Prism.Regions
{
    public interface IRegion
    {
        string Name { get; }

        IEnumerable<object> Views { get; }

        IEnumerable<object> ActiveViews { get; }

        IRegionNavigationService NavigationService { get; }

        void RequestNavigate(string target);

        void RequestNavigate(string target, Action<NavigationResult> navigationCallback);

        void RequestNavigate(string target, NavigationParameters navigationParameters);

        void RequestNavigate(string target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }
}
