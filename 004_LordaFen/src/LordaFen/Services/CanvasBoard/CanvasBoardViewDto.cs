/*
 * Holds the board file's view block. Zoom starts at 1, so a block with no zoom key reads as 100%.
 * Load also turns any zoom of 0 or less into 1.
 */
using Newtonsoft.Json;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>Disk DTO for the view transform; zoom defaults to 1.</summary>
    public sealed class CanvasBoardViewDto
    {
        private double tx;
        private double ty;
        private double zoom = 1d;

        public CanvasBoardViewDto() { }

        [JsonProperty("zoom")] public double Zoom { get => this.zoom; set => this.zoom = value; }
        [JsonProperty("tx")] public double Tx { get => this.tx; set => this.tx = value; }
        [JsonProperty("ty")] public double Ty { get => this.ty; set => this.ty = value; }
    }
}
