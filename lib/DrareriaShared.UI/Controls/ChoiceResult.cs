namespace DrareriaShared.UI.Controls
{
    /// <summary>The button a two-way choice was closed with.</summary>
    public enum ChoiceResult
    {
        None,
        Primary,
        Secondary
    }
}
