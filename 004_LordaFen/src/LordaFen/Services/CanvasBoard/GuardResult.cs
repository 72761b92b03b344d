/*
 * Carries a pass or fail verdict with its reason; instances come only from Pass, which leaves
 * Reason null, and Fail, which stores the reason it is given.
 */
namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 带失败原因的通过 / 未通过。
    /// </summary>
    public sealed class GuardResult
    {
        private GuardResult(bool ok, string reason) { Ok = ok; Reason = reason; }

        /// <summary>是否放行。</summary>
        public bool Ok { get; }

        /// <summary>失败原因（Ok 时为空）。</summary>
        public string Reason { get; }

        public static GuardResult Pass() { return new GuardResult(true, null); }
        public static GuardResult Fail(string reason) { return new GuardResult(false, reason); }

        public override string ToString()
        {
            // A failed result with a null reason prints the prefix with nothing after it.
            return Ok ? "通过" : ("未通过:" + Reason);
        }
    }
}
