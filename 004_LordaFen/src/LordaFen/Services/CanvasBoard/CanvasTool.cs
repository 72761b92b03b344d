/*
 * Canvas tools: select, pen, rectangle, eraser and clear.
 */
namespace LordaFen.Services.CanvasBoard;

public enum CanvasTool
{
    Select,
    Pen,
    Rectangle,
    Eraser,
    Clear
}
