/// <summary>
/// What the registry does with a CorelDRAW whose pipe answered but that has not registered yet.
/// </summary>
internal static class PendingStartCheck
{
    /// <summary>The wait after which an unregistered instance is warned about (the log names it).</summary>
    internal const double WarnAfterSeconds = 60;

    /// <summary>
    /// A process that exited or registered is done with (Idle); one still unregistered after
    /// WarnAfterSeconds is warned about once (Warn); otherwise it is waited for (Skip).
    /// </summary>
    public static PingResult Resolve(bool processAlive, bool registered, double pendingSeconds, bool warned)
    {
        if (!processAlive || registered)
        {
            return PingResult.Idle;
        }

        return pendingSeconds >= WarnAfterSeconds && !warned ? PingResult.Warn : PingResult.Skip;
    }
}
