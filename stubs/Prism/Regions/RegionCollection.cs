// Stand-in for Prism's region collection: the regions that hosts have declared, by name.
using System.Collections;
using System.Collections.Generic;

namespace Prism.Regions
{
    internal sealed class RegionCollection : IRegionCollection
    {
        private readonly Dictionary<string, IRegion> regions = new Dictionary<string, IRegion>();

        public IRegion this[string regionName]
        {
            get
            {
                if (!this.regions.TryGetValue(regionName, out IRegion region))
                {
                    throw new KeyNotFoundException("The region manager does not contain the region '" + regionName + "'.");
                }
                return region;
            }
        }

        public bool ContainsRegionWithName(string regionName) => this.regions.ContainsKey(regionName);

        internal void Set(IRegion region)
        {
            // A repeated name replaces the region; Prism's Add throws instead.
            this.regions[region.Name] = region;
        }

        public IEnumerator<IRegion> GetEnumerator() => this.regions.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
