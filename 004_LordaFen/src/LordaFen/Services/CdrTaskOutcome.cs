/*
 * Cdr task outcomes: Ok, then six non-Ok results.
 */
namespace LordaFen.Services;

public enum CdrTaskOutcome
{
    Ok,
    NoTarget,
    Disconnected,
    NothingSelected,
    Partial,
    Rejected,
    Failed
}
