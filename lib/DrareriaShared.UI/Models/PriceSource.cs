namespace DrareriaShared.UI.Models
{
    /// <summary>Where an order line's unit price came from.</summary>
    public enum PriceSource
    {
        None,
        Auto,
        Default,
        Manual
    }
}
