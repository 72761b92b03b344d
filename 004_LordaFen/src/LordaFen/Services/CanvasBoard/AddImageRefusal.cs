/*
 * Reasons an image add can be refused, with None naming no refusal.
 */
namespace LordaFen.Services.CanvasBoard;

public enum AddImageRefusal
{
    None,
    NoBoard,
    MaskSession,
    ReadOnly
}
