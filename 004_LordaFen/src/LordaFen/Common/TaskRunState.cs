/*
 * Five task run states: Pending and Running, then Succeeded, Failed or Cancelled.
 */
namespace LordaFen.Common;

public enum TaskRunState
{
    Pending,
    Running,
    Succeeded,
    Failed,
    Cancelled
}
