namespace DrareriaShared.UI.Controls
{
    /// <summary>The colour of a confirmation's primary button.</summary>
    public enum ConfirmTone
    {
        Accent,
        Warning
    }
}
