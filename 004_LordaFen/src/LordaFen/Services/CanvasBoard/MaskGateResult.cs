namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 蒙版预算门禁结果。
    /// 由 <see cref="MaskBudgetPolicy.Decide"/> 一次性映射为 PROCEED/HINT/REJECT；
    /// 调用方切勿再用 Severity 拆成 if/else。
    /// </summary>
    public sealed class MaskGateResult
    {
        /// <summary>放行 / 提示 / 拦截。</summary>
        public MaskGateAction Action { get; set; }

        /// <summary>提示或拒绝时的话术；放行时为空。</summary>
        public string Message { get; set; }
    }
}
