/*
 * Shortcut keys named here: both brackets and Delete, plus Other.
 */
namespace LordaFen.Services.CanvasBoard;

public enum CanvasShortcutKey
{
    Other,
    CloseBracket,
    OpenBracket,
    Delete
}
