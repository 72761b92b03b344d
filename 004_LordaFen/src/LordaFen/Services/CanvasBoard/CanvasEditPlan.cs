/*
 * Edit decision result: state, bar and panel visibility, an end-operation flag and a follow-up
 * request.
 */
namespace LordaFen.Services.CanvasBoard;

public struct CanvasEditPlan
{
    public CanvasEditState State;
    public bool BarVisible;
    public bool PanelVisible;
    public bool EndOperation;
    public CanvasEditRequest Request;
}
