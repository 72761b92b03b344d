namespace DrareriaShared.UI.Models
{
    /// <summary>How a dialog was closed.</summary>
    public enum DialogOutcome
    {
        None,
        Confirmed,
        Cancelled
    }
}
