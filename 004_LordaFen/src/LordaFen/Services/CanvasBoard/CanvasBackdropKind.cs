/*
 * Backdrop choices: follow the theme, four fixed shades, or checkerboard.
 */
namespace LordaFen.Services.CanvasBoard;

public enum CanvasBackdropKind
{
    FollowTheme,
    White,
    LightGray,
    DarkGray,
    Black,
    Checkerboard
}
