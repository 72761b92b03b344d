/*
 * Mask gate action: proceed, hint or reject.
 */
namespace LordaFen.Services.CanvasBoard;

public enum MaskGateAction
{
    Proceed,
    Hint,
    Reject
}
