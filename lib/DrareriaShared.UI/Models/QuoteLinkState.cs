namespace DrareriaShared.UI.Models
{
    /// <summary>How a quote line's product or material is tied to the store catalogue.</summary>
    public enum QuoteLinkState
    {
        Linked,
        Manual,
        Inactive,
        Unavailable
    }
}
