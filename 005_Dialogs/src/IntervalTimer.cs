/*
 * Measures one interval: the first Start records the time, and every Start call adds to a counter.
 * Stop returns that count and the elapsed seconds, then clears both so the next Start begins a new
 * interval.
 */
using System;

/// <summary>
/// 记录一段区间的开始时间，并统计区间内 Start 被调用的次数。
/// </summary>
internal sealed class IntervalTimer
{
    private DateTime? _startedAt;
    private long _startCalls;

    public bool IsRunning()
    {
        return _startedAt.HasValue;
    }

    public bool Start(DateTime now)
    {
        _startCalls++;
        if (_startedAt.HasValue)
            return false;

        _startedAt = now;
        return true;
    }

    public bool Stop(DateTime now, out long startCalls, out double elapsedSeconds)
    {
        startCalls = 0L;
        elapsedSeconds = 0d;
        if (!_startedAt.HasValue)
            return false;

        startCalls = _startCalls;
        // Example: Start at t, Start again (returns false), Stop at t+3 s gives startCalls 2 and
        // elapsedSeconds 3.0.
        elapsedSeconds = (now - _startedAt.Value).TotalSeconds;
        _startedAt = null;
        _startCalls = 0L;
        return true;
    }
}
