/*
 * Board load result: Ok, Empty or Failed.
 */
namespace LordaFen.Services.CanvasBoard;

public enum CanvasBoardLoadStatus
{
    Ok,
    Empty,
    Failed
}
