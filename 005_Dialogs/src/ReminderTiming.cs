/*
 * A reminder is due unless suppressed. It is due if never shown; otherwise the elapsed time must
 * reach the interval inclusively, so shown at 08:00 and checked at 08:00 a day later with a
 * one-day interval gives true.
 */
using System;

/// <summary>提醒间隔判断</summary>
internal static class ReminderTiming
{
    public static bool IsIntervalElapsed(bool suppressed, DateTime? lastShown, DateTime now, TimeSpan interval)
    {
        if (suppressed)
        {
            return false;
        }
        if (!lastShown.HasValue)
        {
            return true;
        }
        return now - lastShown.Value >= interval;
    }
}
