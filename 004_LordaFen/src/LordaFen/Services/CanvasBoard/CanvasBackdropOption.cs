namespace LordaFen.Services.CanvasBoard
{
    /// <summary>One row of the backdrop dropdown: the kind, its label, how it fills and, for a
    /// solid fill, its colour.</summary>
    public sealed class CanvasBackdropOption
    {
        public CanvasBackdropKind Kind { get; set; }
        public string Label { get; set; }
        public CanvasBackdropFill Fill { get; set; }
        /// <summary>Colour of a solid fill; <c>null</c> for the other fills.</summary>
        public string Hex { get; set; }

        public override string ToString() => this.Label;
    }
}
