/*
 * Immutable outcome of a task-partition step, created only through Success or Fail, whose Message
 * is never null.
 */
namespace LordaFen.Services
{
    /// <summary>任务分区 Produce 返回值（不含「已取消」）。</summary>
    public sealed class CdrTaskResult
    {
        public CdrTaskOutcome Outcome { get; }
        public string Message { get; private set; }

        private CdrTaskResult(CdrTaskOutcome outcome, string message)
        {
            Outcome = outcome;
            // A null message becomes empty, so Success() carries an empty Message and callers need
            // no null check.
            Message = message ?? string.Empty;
        }

        public bool Ok => Outcome == CdrTaskOutcome.Ok;

        public static CdrTaskResult Success() =>
            new CdrTaskResult(CdrTaskOutcome.Ok, null);

        public static CdrTaskResult Fail(CdrTaskOutcome outcome, string message)
            => new CdrTaskResult(outcome, message);
    }
}
