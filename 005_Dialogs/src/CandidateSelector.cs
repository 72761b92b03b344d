using System;

/// <summary>
/// Picks the CorelDRAW instance that bridge actions go to.
/// </summary>
internal static class CandidateSelector
{
    /// <summary>
    /// A selection hint newer than the active instance's last selection change wins; else the
    /// active instance while it is still among the instances; else the first instance; null when
    /// there is none.
    /// </summary>
    public static CdrInstance SelectCandidate(CdrInstance active, DateTime? activeSelectedAt, CdrInstance fresh, DateTime? freshSelectedAt, CdrInstance[] apps)
    {
        if (apps == null || apps.Length == 0)
        {
            return null;
        }

        bool activeKnown = active != null && Array.IndexOf(apps, active) >= 0;
        if (fresh != null && (!activeKnown || !activeSelectedAt.HasValue || freshSelectedAt > activeSelectedAt))
        {
            return fresh;
        }

        return activeKnown ? active : apps[0];
    }
}
