// Stand-in for CorelDRAW's interop class Shape: one object on a layer, with its bounding box (kept in
// inches and read in the document's unit), its scale against its original size, and its bitmap.
namespace Corel.Interop.VGCore
{
    public class Shape
    {
        private readonly Document document;
        private double left;
        private double bottom;
        private double width;
        private double height;

        internal Shape(Layer layer, cdrShapeType type, double left, double bottom, double width, double height)
        {
            this.document = layer.Page.Document;
            this.Layer = layer;
            this.Type = type;
            this.left = left;
            this.bottom = bottom;
            this.width = width;
            this.height = height;
            this.AbsoluteHScale = 1d;
            this.AbsoluteVScale = 1d;
        }

        public cdrShapeType Type { get; }

        /// <summary>The layer the shape is on; null once it is deleted.</summary>
        public Layer Layer { get; internal set; }

        public Bitmap Bitmap { get; internal set; }

        public double LeftX => this.left * this.document.UnitsPerInch;

        public double BottomY => this.bottom * this.document.UnitsPerInch;

        public double RightX => (this.left + this.width) * this.document.UnitsPerInch;

        public double SizeWidth => this.width * this.document.UnitsPerInch;

        public double SizeHeight => this.height * this.document.UnitsPerInch;

        /// <summary>Width against the width the shape was made or imported with (0.5 = half size).</summary>
        public double AbsoluteHScale { get; private set; }

        public double AbsoluteVScale { get; private set; }

        /// <summary>A copy on the same layer, moved by the offset (document units).</summary>
        public Shape Duplicate(double offsetX, double offsetY)
        {
            double perInch = this.document.UnitsPerInch;
            Shape copy = new Shape(this.Layer, this.Type, this.left + offsetX / perInch, this.bottom + offsetY / perInch, this.width, this.height)
            {
                Bitmap = this.Bitmap,
                AbsoluteHScale = this.AbsoluteHScale,
                AbsoluteVScale = this.AbsoluteVScale
            };
            this.Layer.Add(copy);
            return copy;
        }

        /// <summary>Scales the shape about its centre.</summary>
        public void Stretch(double stretchX, double stretchY, bool stretchCharactersSize)
        {
            double centerX = this.left + this.width / 2;
            double centerY = this.bottom + this.height / 2;
            this.width *= stretchX;
            this.height *= stretchY;
            this.left = centerX - this.width / 2;
            this.bottom = centerY - this.height / 2;
            this.AbsoluteHScale *= stretchX;
            this.AbsoluteVScale *= stretchY;
        }

        /// <summary>Makes this shape the whole selection of its document.</summary>
        public void CreateSelection()
        {
            this.document.Selection.Clear();
            this.document.Selection.Add(this);
        }

        public void Delete()
        {
            this.Layer?.Items.Remove(this);
            this.Layer = null;
            this.document.Selection.Remove(this);
        }

        /// <summary>Moves and sizes the shape to the box, given in document units.</summary>
        internal void Place(double leftX, double bottomY, double sizeWidth, double sizeHeight)
        {
            double perInch = this.document.UnitsPerInch;
            if (this.width > 0)
            {
                this.AbsoluteHScale *= sizeWidth / perInch / this.width;
            }
            if (this.height > 0)
            {
                this.AbsoluteVScale *= sizeHeight / perInch / this.height;
            }
            this.left = leftX / perInch;
            this.bottom = bottomY / perInch;
            this.width = sizeWidth / perInch;
            this.height = sizeHeight / perInch;
        }

        internal Document Document => this.document;
    }
}
