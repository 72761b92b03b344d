/*
 * Job poll status: Pending, Succeeded or Failed.
 */
namespace LordaFen.Services.CanvasBoard;

public enum JobPollStatus
{
    Pending,
    Succeeded,
    Failed
}
