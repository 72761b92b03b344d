using System;

/// <summary>
/// What NotificationHub announces to its subscribers: the result of a recharge.
/// </summary>
internal sealed class SessionEventArgs : EventArgs
{
    public SessionEventArgs(RechargeResultKind kind)
    {
        Kind = kind;
    }

    public RechargeResultKind Kind { get; }
}
