using System.Collections.Concurrent;

/// <summary>
/// The pipe sessions of the CorelDRAW instances, by pid. None exists until one is set up, and
/// callers then skip their session work.
/// </summary>
internal sealed class ForegroundWindowTracker
{
    private static ForegroundWindowTracker instance;
    private readonly ConcurrentDictionary<int, IPipeClient> sessions = new ConcurrentDictionary<int, IPipeClient>();

    public static ForegroundWindowTracker GetInstance()
    {
        return instance;
    }

    public IPipeClient GetSession(int pid)
    {
        IPipeClient session;
        return sessions.TryGetValue(pid, out session) ? session : null;
    }
}
