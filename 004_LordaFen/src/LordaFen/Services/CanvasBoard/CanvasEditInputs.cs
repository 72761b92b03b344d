/*
 * Bundles the active object, selection count, session, spec and submitting flags as inputs to one
 * edit decision.
 */
namespace LordaFen.Services.CanvasBoard;

public struct CanvasEditInputs
{
    public CanvasObject ActiveObject;
    public bool ActiveObjectUsable;
    public int SelectedCount;
    public bool ActivationEnabled;
    public bool HasSession;
    public OperationSpec Spec;
    public bool IsSubmitting;
}
