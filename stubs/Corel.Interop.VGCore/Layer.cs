// Stand-in for CorelDRAW's interop class Layer: the shapes of a page, and the calls that put new ones on it.
using System;
using System.Collections.Generic;
using System.IO;

namespace Corel.Interop.VGCore
{
    public class Layer
    {
        internal Layer(Page page, string name)
        {
            this.Page = page;
            this.Name = name;
        }

        public string Name { get; }

        public Page Page { get; }

        internal List<Shape> Items { get; } = new List<Shape>();

        /// <summary>
        /// Imports the file onto the layer and selects it. A picture file becomes a bitmap shape of the
        /// picture's size at its resolution; any other file (a vector drawing, which is not read here)
        /// becomes an empty group.
        /// </summary>
        public void Import(string fileName, cdrFilter filter, object options)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("The file to import does not exist.", fileName);
            }
            Shape shape;
            Bitmap bitmap = Bitmap.TryLoad(fileName, out double widthInches, out double heightInches);
            if (bitmap != null)
            {
                shape = new Shape(this, cdrShapeType.cdrBitmapShape, 0, 0, widthInches, heightInches) { Bitmap = bitmap };
            }
            else
            {
                shape = new Shape(this, cdrShapeType.cdrGroupShape, 0, 0, 0, 0);
            }
            this.Add(shape);
            shape.CreateSelection();
        }

        /// <summary>Draws an ellipse from its centre and its two radii, in document units.</summary>
        public Shape CreateEllipse2(double centerX, double centerY, double radius1, double radius2)
        {
            double perInch = this.Page.Document.UnitsPerInch;
            Shape shape = new Shape(this, cdrShapeType.cdrEllipseShape,
                (centerX - radius1) / perInch, (centerY - radius2) / perInch, 2 * radius1 / perInch, 2 * radius2 / perInch);
            this.Add(shape);
            return shape;
        }

        internal void Add(Shape shape)
        {
            shape.Layer = this;
            this.Items.Add(shape);
        }
    }
}
