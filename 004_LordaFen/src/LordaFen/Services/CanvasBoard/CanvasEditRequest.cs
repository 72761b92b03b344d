/*
 * Follow-up request: none, cancel the session, or clear the selection.
 */
namespace LordaFen.Services.CanvasBoard;

public enum CanvasEditRequest
{
    None,
    CancelSession,
    ClearSelection
}
