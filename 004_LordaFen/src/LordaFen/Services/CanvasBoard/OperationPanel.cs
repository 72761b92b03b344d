/*
 * Gives pure yes/no rules for when the operation panel, the operation bar and individual menu
 * items are visible, working only from plain flags and counts.
 */
namespace LordaFen.Services.CanvasBoard;

/// <summary>
/// 操作面板与操作条的纯判定，不依赖任何模型类型。
/// </summary>
public static class OperationPanel
{
    // 有条目时，有主对象或有选区会话就显示面板。
    public static bool ShouldShow(OperationSpec? spec, bool hasSession, bool hasActiveObject)
    {
        // Without a spec nothing shows, even with an active object. Otherwise an active object
        // alone is enough, and the session flag decides the rest.
        if (spec == null) return false;
        if (hasActiveObject) return true;
        return hasSession;
    }

    /// <summary>
    /// 选区可用、入口已启用、没有进行中的会话、也还没选定操作时才显示操作条。
    /// </summary>
    public static bool ShouldShowBar(bool selectionUsable, bool activationEnabled, bool hasSession, bool hasChosenOperation)
    {
        // The bar hides as soon as a session is running or an operation has been chosen.
        if (!selectionUsable || !activationEnabled || hasSession) return false;
        return !hasChosenOperation;
    }

    /// <summary>选中两个及以上对象。</summary>
    public static bool IsMultiSelection(int selectedCount)
    {
        return selectedCount >= 2;
    }

    /// <summary>菜单项按其选区范围决定在当前选中数量下是否可见。</summary>
    public static bool IsItemVisible(SelectionScope scope, int selectedCount)
    {
        // A count of zero hides every scope, and an unknown scope value is hidden for any count.
        // For example, with 3 selected, Multiple and Either items show but Single ones do not.
        switch (scope)
        {
            case SelectionScope.Single:
                return selectedCount == 1;
            case SelectionScope.Multiple:
                return IsMultiSelection(selectedCount);
            case SelectionScope.Either:
                return selectedCount >= 1;
            default:
                return false;
        }
    }

    // 主对象可用，或者选中了多个对象。
    public static bool HasOperableSelection(bool activeObjectUsable, int selectedCount)
    {
        return activeObjectUsable || IsMultiSelection(selectedCount);
    }
}
