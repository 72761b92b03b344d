namespace DrareriaShared.UI.Models
{
    /// <summary>The weight of an operation log entry.</summary>
    public enum LogLevel
    {
        Routine,
        Attention,
        Important,
        Critical
    }
}
