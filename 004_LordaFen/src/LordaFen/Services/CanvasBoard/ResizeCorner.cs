/*
 * Names the four corners a resize can start from.
 */
namespace LordaFen.Services.CanvasBoard;

public enum ResizeCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}
