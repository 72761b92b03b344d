// Stand-in for Prism's Prism.Regions.IRegionManager: what view models navigate through.
namespace Prism.Regions
{
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
    }
}
