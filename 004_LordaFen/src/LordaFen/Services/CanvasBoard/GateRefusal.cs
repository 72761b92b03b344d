/*
 * Gate refusal reasons: None for no refusal, then six specific causes.
 */
namespace LordaFen.Services.CanvasBoard;

public enum GateRefusal
{
    None,
    NotWired,
    Busy,
    NoSource,
    NoMask,
    NoText,
    UnknownRole
}
