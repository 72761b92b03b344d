/*
 * Generic undoable command: Apply changes a target and Revert takes the change back; it is
 * contravariant in the target type.
 */
namespace LordaFen.Services.CanvasBoard;

public interface IEditCommand<in TTarget>
{
    void Apply(TTarget target);

    void Revert(TTarget target);
}
