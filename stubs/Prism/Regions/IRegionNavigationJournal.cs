// Stand-in for Prism's Prism.Regions.IRegionNavigationJournal: back and forward through a region's history.
namespace Prism.Regions
{
    public interface IRegionNavigationJournal
    {
        bool CanGoBack { get; }

        bool CanGoForward { get; }

        void GoBack();

        void GoForward();
    }
}
