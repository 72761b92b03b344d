/// <summary>
/// Decides whether an update may run, and whether the user must be asked
/// first. Pure logic: every input is explicit, so the decision is
/// unit-testable without a network.
/// </summary>
internal static class UpdatePrompter
{
    /// <summary>
    /// Order matters: disabled or busy means Skip regardless of age. Installs younger than 60 hours
    /// always prompt. Older ones update silently until the failure threshold is reached, then
    /// prompt again. Example: 72 hours with the threshold not reached gives Silent.
    /// </summary>
    public static PingResult ResolveUpdateAction(bool updatesEnabled, bool sidecarBusy, double installedAgeHours, bool failThresholdReached)
    {
        if (!updatesEnabled)
        {
            return PingResult.Skip;
        }
        if (sidecarBusy)
        {
            return PingResult.Skip;
        }
        if (installedAgeHours < 60.0)
        {
            return PingResult.Prompt;
        }
        if (!failThresholdReached)
        {
            return PingResult.Silent;
        }
        return PingResult.Prompt;
    }
}
