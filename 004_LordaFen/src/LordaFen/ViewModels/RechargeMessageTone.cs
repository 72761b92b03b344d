/*
 * Recharge message tones: normal, accent, attention, success and danger.
 */
namespace LordaFen.ViewModels;

public enum RechargeMessageTone
{
    Normal,
    Accent,
    Attention,
    Success,
    Danger
}
