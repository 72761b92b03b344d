namespace DrareriaInterface.Cdr.Models
{
    /// <summary>
    /// One shape on the canvas as the bridge reports it. Y grows upward (TopY above BottomY).
    /// </summary>
    public class CdrShapeInfo
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string TypeName { get; set; }

        public double LeftX { get; set; }

        public double RightX { get; set; }

        public double TopY { get; set; }

        public double BottomY { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public double CenterX { get; set; }

        public double CenterY { get; set; }

        public double Rotation { get; set; }

        public string FillColor { get; set; }

        public bool IsGroup { get; set; }

        public bool IsBitmap { get; set; }
    }
}
