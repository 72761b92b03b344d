namespace DrareriaShared.UI.Controls
{
    /// <summary>The kind of a toast notice, which sets its colour.</summary>
    public enum ToastKind
    {
        Info,
        Success,
        Warning,
        Error
    }
}
