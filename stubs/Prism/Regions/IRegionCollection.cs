// Stand-in for Prism's Prism.Regions.IRegionCollection: the regions a region manager knows by name.
using System.Collections.Generic;

namespace Prism.Regions
{
    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }

        bool ContainsRegionWithName(string regionName);
    }
}
