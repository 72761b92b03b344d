/*
 * Prompt dialog kinds with fixed numeric values; the value 2 is unassigned.
 */
namespace LordaFen.Bridge;

public enum PromptDialogKind
{
    General = 0,
    PointsInsufficient = 1,
    LoginRequired = 3
}
