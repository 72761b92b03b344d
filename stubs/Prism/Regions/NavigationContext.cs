// Stand-in for Prism's Prism.Regions.NavigationContext: one navigation request as the views see it.
using System;

namespace Prism.Regions
{
    public class NavigationContext
    {
        public NavigationContext(IRegionNavigationService navigationService, Uri uri, NavigationParameters parameters)
        {
            this.NavigationService = navigationService;
            this.Uri = uri;
            this.Parameters = parameters ?? new NavigationParameters();
        }

        public IRegionNavigationService NavigationService { get; }

        public Uri Uri { get; }

        public NavigationParameters Parameters { get; }
    }
}
