/// <summary>
/// Maps flags and a count to an access state, checked in priority order: disabled, unauthorized,
/// zero count (split by sharing), unconfigured, then shared with count above one gives limited.
/// Anything else is full.
/// </summary>
internal static class BillingModeResolver
{
    public static AccessState ResolveBillingMode(bool isEnabled, bool isAuthorized, int count, bool isConfigured, bool isShared)
    {
        if (!isEnabled)
        {
            return AccessState.Disabled;
        }
        if (!isAuthorized)
        {
            return AccessState.Unauthorized;
        }
        if (count == 0)
        {
            if (!isShared)
            {
                return AccessState.Empty;
            }
            return AccessState.EmptyShared;
        }
        if (!isConfigured)
        {
            return AccessState.Limited;
        }
        if (isShared && count > 1)
        {
            return AccessState.Limited;
        }
        return AccessState.Full;
    }
}
