/*
 * Decides whether an operation may be submitted and explains why not. Diagnose runs its checks in
 * a fixed order and returns the first GateRefusal found. CanExecute reduces that result to a bool,
 * and Explain turns a refusal into user text. IsActionable marks which refusals the user can clear
 * by selecting an image or drawing a mask. Parameter values are read from the draft in
 * OperationInputs through ParamAccessor.
 */
namespace LordaFen.Services.CanvasBoard;

/// <summary>
/// 决议"够不够发请求"的唯一出口，作用在条目上。
/// </summary>
public static class OperationGate
{
    #region 把【不能再点】说出来

    /// <summary>
    /// 这条拒绝是否是用户现在能自己解决的（没 mask、没选对象）。
    /// </summary>
    public static bool IsActionable(GateRefusal refusal)
    {
        // None also counts as actionable, so this returns true when nothing blocks.
        return refusal == GateRefusal.None
            || refusal == GateRefusal.NoMask
            || refusal == GateRefusal.NoSource;
    }

    /// <summary>
    /// 拒绝原因的说明文字；没有拒绝时返回 null。
    /// </summary>
    public static string? Explain(GateRefusal refusal, OperationSpec? spec)
    {
        switch (refusal)
        {
            case GateRefusal.None:
                return null;
            case GateRefusal.NoMask:
                // The NoMask text embeds the entry's display name, or the generic fallback when
                // the spec is missing or its name is blank.
                return $"请先{DisplayNameOrFallback(spec)}{StringTable.bgg(-533199960)}";
            case GateRefusal.NoSource:
                return "请先选中要编辑的图片";
            case GateRefusal.NoText:
                return "提示词为必填项";
            case GateRefusal.Busy:
                return "当前请求正在处理中，请稍候完成后再次提交。";
            case GateRefusal.NotWired:
                return "该功能尚未开放。";
            // Any other value, including UnknownRole, falls to the generic unavailable message.
            default:
                return "该操作现在不可用。";
        }
    }

    /// <summary>条目的显示名；没有时用通用说法。</summary>
    private static string DisplayNameOrFallback(OperationSpec? spec)
    {
        return spec != null && !string.IsNullOrWhiteSpace(spec.DisplayName)
            ? spec.DisplayName
            : "执行此操作";
    }

    #endregion

    /// <summary>
    /// 找出第一条不能执行的原因；都满足时返回 <see cref="GateRefusal.None"/>。
    /// </summary>
    public static GateRefusal Diagnose(OperationSpec? spec, OperationInputs inputs, bool isSubmitting)
    {
        // A missing spec is treated like an unwired one, and both outrank Busy, so an unwired
        // entry still reports NotWired during a submission.
        if (spec == null || !spec.IsWired)
            return GateRefusal.NotWired;
        if (isSubmitting)
            return GateRefusal.Busy;

        // Roles are checked in their declared order, so the first unmet role decides the refusal.
        // A role other than Source or Mask stops the check with UnknownRole.
        foreach (var role in spec.RequiredImagesOrEmpty)
        {
            switch (role)
            {
                case ImageRole.Source:
                    if (!inputs.HasActiveObject)
                        return GateRefusal.NoSource;
                    break;
                case ImageRole.Mask:
                    if (!inputs.HasMaskStrokes)
                        return GateRefusal.NoMask;
                    break;
                default:
                    return GateRefusal.UnknownRole;
            }
        }

        // The prompt is checked apart from Params, so Edit's required prompt is tested here and
        // again in the loop. A whitespace-only prompt counts as missing because HasParamValue
        // rejects blank text.
        if (spec.RequiresPrompt && !HasParamValue(inputs.Draft, ParamAccessor.KeyPrompt))
            return GateRefusal.NoText;

        if (spec.Params != null)
        {
            foreach (var p in spec.Params)
            {
                // Every other required parameter also maps to NoText, for example Cutout with an
                // empty complete value.
                if (p != null && p.Required && !HasParamValue(inputs.Draft, p.Key))
                    return GateRefusal.NoText;
            }
        }
        return GateRefusal.None;
    }

    /// <summary>
    /// 点「执行」之前的拦截总闸，同时驱动「执行」按钮的 IsEnabled。
    /// </summary>
    public static bool CanExecute(OperationSpec? spec, OperationInputs inputs, bool isSubmitting)
    {
        return Diagnose(spec, inputs, isSubmitting) == GateRefusal.None;
    }

    /// <summary>草稿里这个键是否填了非空白的值。</summary>
    private static bool HasParamValue(EditRequest? draft, string? key)
    {
        if (draft == null || string.IsNullOrWhiteSpace(key))
            return false;
        return ParamAccessor.TryGetString(draft, key, out var value) && !string.IsNullOrWhiteSpace(value);
    }
}
