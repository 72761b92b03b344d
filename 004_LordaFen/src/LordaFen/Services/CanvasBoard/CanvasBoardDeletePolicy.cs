namespace LordaFen.Services.CanvasBoard
{
    /// <summary>A board may be deleted only when it has an id and no other window or process
    /// holds its writer lock.</summary>
    public static class CanvasBoardDeletePolicy
    {
        public static bool CanDelete(string boardId, bool heldByAnotherInstance)
        {
            return !string.IsNullOrWhiteSpace(boardId) && !heldByAnotherInstance;
        }
    }
}
