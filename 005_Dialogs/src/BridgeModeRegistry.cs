using System.Collections.Concurrent;

/// <summary>
/// The CorelDRAW instances (by pid) whose add-in is in manual bridge mode.
/// </summary>
internal static class BridgeModeRegistry
{
    private static readonly ConcurrentDictionary<int, bool> ManualModes = new ConcurrentDictionary<int, bool>();

    public static void SetManualMode(int pid, bool enabled)
    {
        if (enabled)
        {
            ManualModes[pid] = true;
            return;
        }

        bool ignored;
        ManualModes.TryRemove(pid, out ignored);
    }
}
