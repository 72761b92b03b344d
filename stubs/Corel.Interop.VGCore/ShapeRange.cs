// Stand-in for CorelDRAW's interop class ShapeRange: a set of shapes handled together (selection, size,
// alignment, combining).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public class ShapeRange
    {
        private readonly List<Shape> items;

        internal ShapeRange(IEnumerable<Shape> shapes)
        {
            this.items = new List<Shape>(shapes);
        }

        public Shapes Shapes => new Shapes(this.items);

        public int Count => this.items.Count;

        public double LeftX => this.items.Count == 0 ? 0 : this.items.Min(shape => shape.LeftX);

        public double BottomY => this.items.Count == 0 ? 0 : this.items.Min(shape => shape.BottomY);

        public double SizeWidth => this.items.Count == 0 ? 0 : this.items.Max(shape => shape.RightX) - this.LeftX;

        public double SizeHeight => this.items.Count == 0 ? 0 : this.items.Max(shape => shape.BottomY + shape.SizeHeight) - this.BottomY;

        public void Add(Shape shape)
        {
            if (shape != null && !this.items.Contains(shape))
            {
                this.items.Add(shape);
            }
        }

        public void AddRange(ShapeRange range)
        {
            foreach (Shape shape in range.items)
            {
                this.Add(shape);
            }
        }

        /// <summary>Makes these shapes the whole selection of their document.</summary>
        public void CreateSelection()
        {
            if (this.items.Count == 0)
            {
                return;
            }
            List<Shape> selection = this.items[0].Document.Selection;
            selection.Clear();
            selection.AddRange(this.items);
        }

        /// <summary>Sizes the range's bounding box, scaling each shape within it from the bottom-left corner.</summary>
        public void SetSize(double width, double height)
        {
            double left = this.LeftX;
            double bottom = this.BottomY;
            double scaleX = this.SizeWidth > 0 ? width / this.SizeWidth : 1d;
            double scaleY = this.SizeHeight > 0 ? height / this.SizeHeight : 1d;
            foreach (Shape shape in this.items)
            {
                shape.Place(left + (shape.LeftX - left) * scaleX, bottom + (shape.BottomY - bottom) * scaleY,
                    shape.SizeWidth > 0 ? shape.SizeWidth * scaleX : width, shape.SizeHeight > 0 ? shape.SizeHeight * scaleY : height);
            }
        }

        /// <summary>Moves the range so that the named edge of its bounding box lies on the point.</summary>
        public void AlignToPoint(cdrAlignType type, double x, double y, cdrTextAlignOrigin textAlignOrigin)
        {
            // textAlignOrigin is ignored here, whereas CorelDRAW uses it to align text by its
            // bounding box or a baseline.
            double offsetX = type == cdrAlignType.cdrAlignLeft ? x - this.LeftX : 0;
            double offsetY = type == cdrAlignType.cdrAlignBottom ? y - this.BottomY : 0;
            foreach (Shape shape in this.items)
            {
                shape.Place(shape.LeftX + offsetX, shape.BottomY + offsetY, shape.SizeWidth, shape.SizeHeight);
            }
        }

        /// <summary>Combines the shapes into one curve over their bounding box, in place of them.</summary>
        public Shape Combine()
        {
            if (this.items.Count == 0)
            {
                throw new InvalidOperationException("The range is empty.");
            }
            Shape first = this.items[0];
            Layer layer = first.Layer ?? first.Document.ActiveLayer;
            double perInch = first.Document.UnitsPerInch;
            Shape combined = new Shape(layer, cdrShapeType.cdrCurveShape,
                this.LeftX / perInch, this.BottomY / perInch, this.SizeWidth / perInch, this.SizeHeight / perInch);
            foreach (Shape shape in this.items)
            {
                shape.Delete();
            }
            layer.Add(combined);
            return combined;
        }
    }
}
