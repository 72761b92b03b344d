/// <summary>
/// Recharge result kinds, where RechargeSucceeded is the only member.
/// </summary>
internal enum RechargeResultKind
{
    RechargeSucceeded
}
