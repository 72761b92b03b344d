/*
 * Pairs a clip item with X and Y coordinates.
 */
namespace LordaFen.Services.CanvasBoard;

public struct CanvasClipPlacement
{
    public CanvasClipItem Item;
    public double X;
    public double Y;
}
