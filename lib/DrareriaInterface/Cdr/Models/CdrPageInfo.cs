namespace DrareriaInterface.Cdr.Models
{
    /// <summary>One page of the active document.</summary>
    public class CdrPageInfo
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public int ShapeCount { get; set; }
    }
}
