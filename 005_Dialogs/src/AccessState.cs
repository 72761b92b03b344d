/// <summary>
/// 门店入口的访问状态。BillingModeResolver 按判定条件命名，门店窗口按所显示的页面命名，两组名字指同一组状态。
/// </summary>
internal enum AccessState
{
    Disabled,
    /// <summary>
    /// Each alias shares the value above it, so a switch cannot list both names.
    /// </summary>
    LoginRequired = Disabled,
    Unauthorized,
    LoadError = Unauthorized,
    Empty,
    NoStore = Empty,
    EmptyShared,
    StoreLost = EmptyShared,
    Limited,
    StoreLostPicker = Limited,
    Full
}
