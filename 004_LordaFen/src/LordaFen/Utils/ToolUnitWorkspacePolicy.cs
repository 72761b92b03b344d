/*
 * Treats the tool unit page as empty only when no tools have been added and no panels are open.
 */
namespace LordaFen.Utils
{
    /// <summary>工具单元页面空态判断（无 WPF 依赖）。</summary>
    public static class ToolUnitWorkspacePolicy
    {
        public static bool IsEmpty(int addedToolCount, int openPanelCount)
        {
            return addedToolCount == 0 && openPanelCount == 0;
        }
    }
}
