using System;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>Lightweight summary of one board — shown in the open-board dialog and the
    /// gallery before the board's full object graph gets loaded.</summary>
    public sealed class CanvasBoardInfo
    {
        /// <summary>
        /// DisplayName returns this same text for a blank or whitespace name.
        /// </summary>
        public const string DefaultName = "未命名画布";
        private string boardId;
        private string name;
        private int objectCount;
        /// <summary>
        /// DateTime.MinValue means no save time; CanvasBoardMetaText then shows 未保存 or leaves the
        /// time empty.
        /// </summary>
        private DateTime savedAtUtc;
        private string folderPath;
        private string coverPath;

        public CanvasBoardInfo() { }

        public string BoardId { get => this.boardId; set => this.boardId = value; }
        public string Name { get => this.name; set => this.name = value; }
        public int ObjectCount { get => this.objectCount; set => this.objectCount = value; }
        public DateTime SavedAtUtc { get => this.savedAtUtc; set => this.savedAtUtc = value; }
        public string FolderPath { get => this.folderPath; set => this.folderPath = value; }

        /// <summary>Local cover image file; <c>null</c> for a board that has none.</summary>
        public string CoverPath { get => this.coverPath; set => this.coverPath = value; }
        /// <summary><c>true</c> when the gallery should draw the cover instead of the empty state.</summary>
        public bool HasCover => !string.IsNullOrEmpty(this.CoverPath);

        /// <summary>The board's name, or a placeholder when the board has not been named yet.</summary>
        public string DisplayName => string.IsNullOrWhiteSpace(this.Name) ? "未命名画布" : this.Name;
        /// <summary>
        /// Name and object count, e.g. an unnamed board with 3 objects gives "未命名画布  （3）".
        /// </summary>
        public override string ToString() => $"{this.DisplayName}  （{this.ObjectCount}）";
    }
}
