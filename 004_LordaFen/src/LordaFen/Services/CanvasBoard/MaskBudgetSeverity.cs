/*
 * Mask budget severity levels: Ok, Hint and Reject.
 */
namespace LordaFen.Services.CanvasBoard;

public enum MaskBudgetSeverity
{
    Ok,
    Hint,
    Reject
}
