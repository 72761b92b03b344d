using System;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>Whether opening a board from the list has anything to do.</summary>
    public static class BoardSwitchPolicy
    {
        /// <summary>None for a blank request or the board already open (ordinal); otherwise
        /// Reload.</summary>
        public static BoardSwitchAction Plan(string currentBoardId, string requestedBoardId)
        {
            if (string.IsNullOrWhiteSpace(requestedBoardId)) return BoardSwitchAction.None;
            if (string.Equals(currentBoardId, requestedBoardId, StringComparison.Ordinal)) return BoardSwitchAction.None;
            return BoardSwitchAction.Reload;
        }
    }
}
