/*
 * Pairs a display name with a nullable LogLevel filter value.
 */
using DrareriaShared.UI.Models;

internal sealed class LogFilter
{
    public string Name { get; set; }

    public LogLevel? Value { get; set; }
}
