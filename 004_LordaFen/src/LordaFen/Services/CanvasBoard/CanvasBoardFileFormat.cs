/*
 * Board file constants: schema version 1, the "image" kind tag and the file name board.json.
 */
namespace LordaFen.Services.CanvasBoard;

public static class CanvasBoardFileFormat
{
    public const int SchemaVersion = 1;
    public const string KindImage = "image";
    public const string BoardFileName = "board.json";
}
