// Stand-in for Prism's Prism.Regions.INavigationAware: the hooks a view or its view model gets when a
// region navigates to it or away from it.
namespace Prism.Regions
{
    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }
}
