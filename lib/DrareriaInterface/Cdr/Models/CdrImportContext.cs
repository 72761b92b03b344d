using System.Collections.Generic;

namespace DrareriaInterface.Cdr.Models
{
    /// <summary>
    /// Where and how an imported file is placed: the size and bottom-left position it takes, the
    /// scale mode, and the shape it replaces (by tag or by name).
    /// </summary>
    public class CdrImportContext
    {
        public string DocumentName { get; set; }

        public string PageName { get; set; }

        public string LayerName { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public double Left { get; set; }

        public double Bottom { get; set; }

        public bool IsPositionSet { get; set; }

        public string PositionOrigin { get; set; }

        public string ScaleMode { get; set; }

        public string ShapeTag { get; set; }

        public string ShapeName { get; set; }

        public string SourceImagePath { get; set; }

        public bool HasSize
        {
            get { return Width > 0 && Height > 0; }
        }

        /// <summary>
        /// The bounding box of the given shapes as size and position; null when there are none.
        /// </summary>
        public static CdrImportContext FromSelection(IList<CdrShapeInfo> shapes, string scaleMode)
        {
            if (shapes == null || shapes.Count == 0)
            {
                return null;
            }
            double left = shapes[0].LeftX, bottom = shapes[0].BottomY;
            double right = shapes[0].LeftX + shapes[0].Width, top = shapes[0].BottomY + shapes[0].Height;
            foreach (CdrShapeInfo shape in shapes)
            {
                if (shape.LeftX < left) left = shape.LeftX;
                if (shape.BottomY < bottom) bottom = shape.BottomY;
                if (shape.LeftX + shape.Width > right) right = shape.LeftX + shape.Width;
                if (shape.BottomY + shape.Height > top) top = shape.BottomY + shape.Height;
            }
            return new CdrImportContext
            {
                Width = right - left,
                Height = top - bottom,
                Left = left,
                Bottom = bottom,
                IsPositionSet = true,
                ScaleMode = scaleMode
            };
        }
    }
}
