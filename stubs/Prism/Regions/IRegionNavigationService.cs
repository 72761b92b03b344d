// Stand-in for Prism's Prism.Regions.IRegionNavigationService: the region's navigation side, with its journal.
namespace Prism.Regions
{
    public interface IRegionNavigationService
    {
        IRegion Region { get; }

        IRegionNavigationJournal Journal { get; }
    }
}
