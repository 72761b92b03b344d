namespace DrareriaInterface.Cdr.Models
{
    /// <summary>What ICdrService.AnnotateDimensions draws on the selection.</summary>
    public class DimensionRequest
    {
        public string Mode { get; set; }

        public string Target { get; set; }

        public bool Width { get; set; }

        public bool Height { get; set; }

        public string WidthPos { get; set; }

        public string HeightPos { get; set; }

        public double Offset { get; set; }

        public string Unit { get; set; }

        public int Precision { get; set; }

        public double TextSize { get; set; }

        public double OutlineWidth { get; set; }

        public double MinGap { get; set; }

        public bool ShowUnits { get; set; }

        public string Color { get; set; }
    }
}
