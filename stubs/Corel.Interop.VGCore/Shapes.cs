// Stand-in for CorelDRAW's interop class Shapes: the shapes of a range, numbered from 1 as in CorelDRAW.
using System.Collections.Generic;

namespace Corel.Interop.VGCore
{
    public class Shapes
    {
        private readonly List<Shape> items;

        internal Shapes(List<Shape> items)
        {
            this.items = items;
        }

        public int Count => this.items.Count;

        /// <summary>The first shape, or null when there is none.</summary>
        public Shape First => this.items.Count > 0 ? this.items[0] : null;

        public Shape this[int index] => this.items[index - 1];
    }
}
