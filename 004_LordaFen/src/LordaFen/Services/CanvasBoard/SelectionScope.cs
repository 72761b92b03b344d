/*
 * Selection scope: single, multiple or either.
 */
namespace LordaFen.Services.CanvasBoard;

public enum SelectionScope
{
    Single,
    Multiple,
    Either
}
