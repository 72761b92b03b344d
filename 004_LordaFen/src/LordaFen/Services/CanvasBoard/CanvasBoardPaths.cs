namespace LordaFen.Services.CanvasBoard
{
    /// <summary>Folder and file names of the board storage under the storage root:
    /// root\CanvasBoard\boards\&lt;boardId&gt;\board.json plus one image file per object.</summary>
    public static class CanvasBoardPaths
    {
        public const string Folder = "CanvasBoard";
        public const string BoardsFolder = "boards";
        public const string ImageFilePrefix = "img_";
        public const string TempSuffix = ".tmp";
        public const string BoardIdPrefix = "board_";
    }
}
