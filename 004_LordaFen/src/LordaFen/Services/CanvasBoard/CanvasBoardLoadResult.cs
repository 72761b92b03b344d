/*
 * Carries the outcome of CanvasBoardStore.Load: a status, the snapshot that Load fills in, a count
 * of dropped entries and the failure reason.
 */
namespace LordaFen.Services.CanvasBoard
{
    /// <summary>Result of <c>CanvasBoardStore.Load</c>; <see cref="SkippedObjects"/> counts
    /// objects dropped on the way in.</summary>
    public sealed class CanvasBoardLoadResult
    {
        private CanvasBoardLoadStatus status;
        private CanvasBoardSnapshot snapshot;
        private int skippedObjects;
        private string reason;
        /// <summary>
        /// The snapshot always exists, so the Empty and Failed paths still give callers an empty
        /// board at zoom 1.
        /// </summary>
        public CanvasBoardLoadResult() { this.Snapshot = new CanvasBoardSnapshot(); }
        public CanvasBoardLoadStatus Status { get => this.status; set => this.status = value; }
        public CanvasBoardSnapshot Snapshot { get => this.snapshot; set => this.snapshot = value; }
        public int SkippedObjects { get => this.skippedObjects; set => this.skippedObjects = value; }
        /// <summary>
        /// Set only by the store's Fail helper.
        /// </summary>
        public string Reason { get => this.reason; set => this.reason = value; }
    }
}
