/*
 * Layer reorder moves: to top, to bottom, up one or down one.
 */
namespace LordaFen.Services.CanvasBoard;

public enum ReorderKind
{
    ToTop,
    ToBottom,
    UpOne,
    DownOne
}
