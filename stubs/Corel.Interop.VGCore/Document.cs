// Stand-in for CorelDRAW's interop class Document: an open drawing with one page and one layer, its
// coordinate unit, its selection, command groups and export of the selected bitmap.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;

namespace Corel.Interop.VGCore
{
    public class Document
    {
        private int commandGroupDepth;

        internal Document(string name)
        {
            this.Name = name;
            this.ActivePage = new Page(this, "Page 1");
            this.ActiveWindow = new Window();
        }

        public string Name { get; }

        /// <summary>The unit that the shapes' coordinates and sizes are read and set in.</summary>
        public cdrUnit Unit { get; set; } = cdrUnit.cdrInch;

        public Layer ActiveLayer => this.ActivePage.ActiveLayer;

        public Window ActiveWindow { get; }

        internal Page ActivePage { get; }

        internal List<Shape> Selection { get; } = new List<Shape>();

        internal double UnitsPerInch => this.Unit == cdrUnit.cdrMillimeter ? 25.4 : 1d;

        /// <summary>Opens a named group of commands that CorelDRAW undoes as one step; groups may nest.</summary>
        public void BeginCommandGroup(string name)
        {
            this.commandGroupDepth++;
        }

        public void EndCommandGroup()
        {
            if (this.commandGroupDepth == 0)
            {
                throw new InvalidOperationException("No command group is open.");
            }
            this.commandGroupDepth--;
        }

        /// <summary>
        /// Writes the selected bitmap to the file, in the format the filter names (the in-memory application
        /// renders no vector shapes, so the selection must hold a bitmap).
        /// </summary>
        public void Export(string fileName, cdrFilter filter, cdrExportRange range, object options, object paletteOptions)
        {
            Shape bitmapShape = this.Selection.Find(shape => shape.Type == cdrShapeType.cdrBitmapShape);
            if (bitmapShape == null)
            {
                throw new InvalidOperationException(this.Selection.Count == 0 ? "Nothing is selected." : "Only bitmaps can be exported.");
            }
            string source = bitmapShape.Bitmap.SourceFile;
            ImageFormat convertTo = filter == cdrFilter.cdrJPEG && !Bitmap.IsJpeg(source) ? ImageFormat.Jpeg
                : filter == cdrFilter.cdrPNG && !Bitmap.IsPng(source) ? ImageFormat.Png
                : null;
            if (convertTo == null)
            {
                File.Copy(source, fileName, true);
                return;
            }
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(source))
            {
                image.Save(fileName, convertTo);
            }
        }
    }
}
