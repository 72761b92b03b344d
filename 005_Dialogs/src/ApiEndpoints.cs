/// <summary>
/// SelroNex 接口中以常量引用的路径（订单分页、客户点卡流水、员工个人权限）。
/// </summary>
internal static class ApiEndpoints
{
    public const string ShopAdminOrdersPage = "/SelroNex/Orders/Page";

    public const string ShopCustomerPointsUsage = "/SelroNex/Points/CustomerUsage";

    /// <summary>{0} 为员工 id。</summary>
    public const string StaffPermission = "/SelroNex/Staff/{0}/Permissions";
}
