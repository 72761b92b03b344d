/*
 * Route for a pending record: unreachable, live scene or board file.
 */
namespace LordaFen.Services.CanvasBoard;

public enum PendingRecordRoute
{
    Unreachable,
    LiveScene,
    BoardFile
}
