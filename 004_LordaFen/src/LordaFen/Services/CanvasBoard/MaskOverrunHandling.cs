/*
 * Mask overrun handling: reject, or only hint.
 */
namespace LordaFen.Services.CanvasBoard;

public enum MaskOverrunHandling
{
    Reject,
    Hint
}
