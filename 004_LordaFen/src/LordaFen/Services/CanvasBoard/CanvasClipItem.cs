namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// One pasted picture. A clipboard bitmap has no disk path yet, so the caller encodes it
    /// to a PNG first and fills <see cref="SourcePath"/> plus the source pixel size;
    /// <see cref="DisplayWidth"/> / <see cref="DisplayHeight"/> are the piece's size on the
    /// canvas, so the group's bounding box can be composed without decoding anything.
    /// </summary>
    public sealed class CanvasClipItem
    {
        private string name;
        private string sourcePath;
        /// <summary>
        /// PixelWidth/PixelHeight are the PNG's natural size and DisplayWidth/DisplayHeight its
        /// size on the canvas; an 800-pixel-wide image shown 400 wide is at half scale.
        /// </summary>
        private int pixelWidth;
        private int pixelHeight;
        private double displayWidth;
        private double displayHeight;
        /// <summary>
        /// Offsets are from the group's left/top edge, so the group's width is the largest OffsetX
        /// + DisplayWidth: pieces at 0 (100 wide) and 120 (80 wide) give 200.
        /// </summary>
        private double offsetX;
        private double offsetY;

        public CanvasClipItem() { }

        /// <summary>Name for the new object.</summary>
        public string Name { get => this.name; set => this.name = value; }

        /// <summary>The PNG the piece wraps.</summary>
        public string SourcePath { get => this.sourcePath; set => this.sourcePath = value; }

        /// <summary>Natural size of <see cref="SourcePath"/> in device pixels.</summary>
        public int PixelWidth { get => this.pixelWidth; set => this.pixelWidth = value; }
        /// <summary>Natural size of <see cref="SourcePath"/> in device pixels.</summary>
        public int PixelHeight { get => this.pixelHeight; set => this.pixelHeight = value; }

        /// <summary>The piece's size as placed on the canvas.</summary>
        public double DisplayWidth { get => this.displayWidth; set => this.displayWidth = value; }
        /// <summary>The piece's size as placed on the canvas.</summary>
        public double DisplayHeight { get => this.displayHeight; set => this.displayHeight = value; }

        /// <summary>
        /// Layout within the pasted group: a piece's offset from the group's left edge.
        /// </summary>
        public double OffsetX { get => this.offsetX; set => this.offsetX = value; }
        /// <summary>
        /// Layout within the pasted group: a piece's offset from the group's top edge.
        /// </summary>
        public double OffsetY { get => this.offsetY; set => this.offsetY = value; }
    }
}
