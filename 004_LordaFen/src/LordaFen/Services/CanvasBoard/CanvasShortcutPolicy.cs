/*
 * Maps a pressed bracket or delete key plus the modifier state to a canvas action; reorder
 * shortcuts apply only when exactly one object is selected.
 */
namespace LordaFen.Services.CanvasBoard
{
    public static class CanvasShortcutPolicy
    {
        public static bool TryResolveReorder(
            CanvasShortcutKey key,
            bool ctrl,
            bool noModifiers,
            int selectionCount,
            out ReorderKind kind)
        {
            // kind gets a value even on failure, so callers must check the return value before
            // using it.
            kind = ReorderKind.ToTop;
            if (selectionCount != 1)
            {
                return false;
            }
            // Ctrl is checked before noModifiers, so Ctrl+] means up one and a plain ] means to
            // top; any other combination is rejected.
            if (key == CanvasShortcutKey.CloseBracket)
            {
                if (ctrl)
                {
                    kind = ReorderKind.UpOne;
                    return true;
                }
                if (noModifiers)
                {
                    kind = ReorderKind.ToTop;
                    return true;
                }
                return false;
            }
            // Same scheme for the opening bracket: Ctrl+[ moves down one and a plain [ moves to
            // the bottom.
            if (key == CanvasShortcutKey.OpenBracket)
            {
                if (ctrl)
                {
                    kind = ReorderKind.DownOne;
                    return true;
                }
                if (noModifiers)
                {
                    kind = ReorderKind.ToBottom;
                    return true;
                }
                return false;
            }
            return false;
        }

        public static bool IsDelete(CanvasShortcutKey key, bool noModifiers)
        {
            return noModifiers && key == CanvasShortcutKey.Delete;
        }
    }
}
