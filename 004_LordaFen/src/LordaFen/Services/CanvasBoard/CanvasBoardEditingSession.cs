using System;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// Which board the canvas window has open, and the window's hooks for renaming or closing
    /// it, so that the catalog can rename or delete the open board through the window.
    /// </summary>
    public static class CanvasBoardEditingSession
    {
        public static string OpenBoardId { get; set; }
        /// <summary>Raised after a board folder was deleted.</summary>
        public static Action BoardDeleted { get; set; }
        /// <summary>(boardId, newName): true when the window renamed its open board.</summary>
        public static Func<string, string, bool> RenameOpenBoard { get; set; }
        /// <summary>(boardId): true when the window closed its open board.</summary>
        public static Func<string, bool> CloseOpenBoard { get; set; }

        /// <summary>Forgets the open board when it is the given one.</summary>
        public static void Clear(string boardId)
        {
            if (!string.Equals(OpenBoardId, boardId, StringComparison.Ordinal)) return;
            OpenBoardId = null;
            RenameOpenBoard = null;
            CloseOpenBoard = null;
        }

        internal static bool IsOpen(string boardId)
        {
            return !string.IsNullOrEmpty(boardId) && string.Equals(OpenBoardId, boardId, StringComparison.Ordinal);
        }
    }
}
