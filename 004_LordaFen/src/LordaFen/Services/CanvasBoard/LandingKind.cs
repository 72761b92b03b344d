/*
 * Landing outcomes: no target, unlocked, landed or failed.
 */
namespace LordaFen.Services.CanvasBoard;

public enum LandingKind
{
    NoTarget,
    Unlocked,
    Landed,
    Failed
}
