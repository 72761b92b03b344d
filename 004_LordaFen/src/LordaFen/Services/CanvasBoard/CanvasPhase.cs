/*
 * Canvas phases: Idle, Drafting and Submitting.
 */
namespace LordaFen.Services.CanvasBoard;

public enum CanvasPhase
{
    Idle,
    Drafting,
    Submitting
}
