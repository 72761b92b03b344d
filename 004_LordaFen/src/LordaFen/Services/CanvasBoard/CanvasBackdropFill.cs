/*
 * Backdrop fill modes: theme token, solid colour or checkerboard.
 */
namespace LordaFen.Services.CanvasBoard;

public enum CanvasBackdropFill
{
    ThemeToken,
    Solid,
    Checkerboard
}
