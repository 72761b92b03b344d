namespace DrareriaShared.UI.Models
{
    /// <summary>The loading state of a list, page or panel.</summary>
    public enum LoadState
    {
        None,
        Loading,
        Loaded,
        Ready,
        Empty,
        Error,
        Success
    }
}
