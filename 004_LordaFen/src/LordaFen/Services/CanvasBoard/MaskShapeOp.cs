/*
 * Mask shape operation: add or subtract.
 */
namespace LordaFen.Services.CanvasBoard;

public enum MaskShapeOp
{
    Add,
    Subtract
}
