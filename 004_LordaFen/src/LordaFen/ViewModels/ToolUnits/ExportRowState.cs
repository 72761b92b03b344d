/*
 * Export row states: pending, running, done or failed.
 */
namespace LordaFen.ViewModels.ToolUnits;

public enum ExportRowState
{
    Pending,
    Running,
    Done,
    Failed
}
