namespace SilverUtil.Logging
{
    /// <summary>Severity of a LocalLogger line.</summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }
}
