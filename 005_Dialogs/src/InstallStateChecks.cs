/// <summary>
/// 安裝狀態相關的輔助方法（將狀態對應到 UI 層可用的判斷）。
/// </summary>
static class InstallStateChecks
{
    /// <summary>狀態是否表示已安裝、待更新或有可用更新。</summary>
    internal static bool IsInstalledOrUpdatable(Dialogs.InstallState state)
    {
        // True for exactly three states: Installed, UpdatePending and UpdateAvailable. Every other
        // InstallState gives false.
        return state == Dialogs.InstallState.Installed
            || state == Dialogs.InstallState.UpdatePending
            || state == Dialogs.InstallState.UpdateAvailable;
    }
}
