/*
 * Board switch outcome: do nothing, or reload.
 */
namespace LordaFen.Services.CanvasBoard;

public enum BoardSwitchAction
{
    None,
    Reload
}
