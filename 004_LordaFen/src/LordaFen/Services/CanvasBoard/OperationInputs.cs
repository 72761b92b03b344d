/*
 * Operation inputs: flags for an active object and for mask strokes, plus the draft request.
 */
namespace LordaFen.Services.CanvasBoard;

public struct OperationInputs
{
    public bool HasActiveObject;
    public bool HasMaskStrokes;
    public EditRequest Draft;
}
