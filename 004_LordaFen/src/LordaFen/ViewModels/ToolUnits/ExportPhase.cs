/*
 * Export phases: running, cancelling and done.
 */
namespace LordaFen.ViewModels.ToolUnits;

public enum ExportPhase
{
    Running,
    Cancelling,
    Done
}
