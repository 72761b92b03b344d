/*
 * Mask shape kinds: a pen stroke or a rectangle.
 */
namespace LordaFen.Services.CanvasBoard;

public enum MaskShapeKind
{
    Pen,
    Rectangle
}
