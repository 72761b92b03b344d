/*
 * Builds a fresh EditRequest for an operation, tagged with its id and holding each declared
 * parameter default written through ParamAccessor.
 */
namespace LordaFen.Services.CanvasBoard;

/// <summary>
/// 参数草稿：把一个条目的 <see cref="OperationSpec.Params"/> 铺进一份待填的
/// <see cref="EditRequest"/>，带上各条目声明的默认值。
/// </summary>
public static class OperationDraft
{
    /// <summary>给条目建一份带默认值的草稿；条目为空时返回空草稿。</summary>
    public static EditRequest CreateDefault(OperationSpec? spec)
    {
        var draft = new EditRequest();
        if (spec == null) return draft;

        draft.OperationId = spec.Id;
        if (spec.Params == null) return draft;
        foreach (var p in spec.Params)
        {
            // Only parameters with a non-empty default are written. Bool gives "true" or "false",
            // Choice gives its first option, and Text has no default. For example, Layer's draft
            // gets blend "true" but no complete value.
            if (p != null && !string.IsNullOrEmpty(p.DefaultValue))
                ParamAccessor.SetString(draft, p.Key, p.DefaultValue);
        }
        return draft;
    }
}
