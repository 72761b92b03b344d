using System.Collections.Generic;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// An in-memory board: the saveable objects plus the view transform and an optional name.
    /// A board saved at 120% zoom reopens at 120% zoom.
    /// </summary>
    public sealed class CanvasBoardSnapshot
    {
        private List<CanvasObject> objects;
        private double zoom;
        private double tx;
        private double ty;
        private string name;
        /// <summary>
        /// Defaults are zoom 1 and pan 0,0, the same a board file without a view block loads as;
        /// Objects starts non-null.
        /// </summary>
        public CanvasBoardSnapshot() { this.Objects = new List<CanvasObject>(); this.zoom = 1d; this.tx = 0d; this.ty = 0d; }
        public List<CanvasObject> Objects { get => this.objects; set => this.objects = value; }
        public double Zoom { get => this.zoom; set => this.zoom = value; }
        public double Tx { get => this.tx; set => this.tx = value; }
        public double Ty { get => this.ty; set => this.ty = value; }
        public string Name { get => this.name; set => this.name = value; }
    }
}
