using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DrareriaShared.UI.Models
{
    public class StaffMember
    {
        public bool CanCreateOrder { get; set; }
        public bool CanDeleteOrders { get; set; }
        public bool CanEditOrder { get; set; }
        public bool CanEditPermissions { get; set; }
        public bool CanEditPricing { get; set; }
        public bool CanExportCustomers { get; set; }
        public bool CanManageStaff { get; set; }
        public bool CanPayment { get; set; }
        public bool CanViewProfit { get; set; }
        public string CreatedAt { get; set; }
        public string CurrentUser { get; set; }
        public string InviteeUid { get; set; }
        public bool IsActive { get; set; }
        public bool? IsOverflow { get; set; }
        public bool IsOwner { get; set; }
        public DateTime JoinedAt { get; set; }
        public DateTime LastActive { get; set; }
        public string LoginName { get; set; }
        public int MemberId { get; set; }
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string Password { get; set; }
        public string Phone { get; set; }
        public int? RemainSeats { get; set; }
        public string Role { get; set; }
        public string RoleCode { get; set; }
        public string ShopRole { get; set; }
        /// <summary>The store's staff id; unset, the member id (the demo's members and the staff dialog's carry only that).</summary>
        public int StaffId { get => staffId ?? MemberId; set => staffId = value; }
        private int? staffId;
        public string StaffNo { get; set; }
        public string Uid { get; set; }
    

        public bool IsCurrentUser { get; set; }

        /// <summary>The permission codes granted to this member beyond the role's defaults.</summary>
        public List<string> Permissions { get; set; } = new List<string>();

        /// <summary>The dotted names the store window, the order list and the operation log check, and the codes they stand for.</summary>
        private static readonly Dictionary<string, string> DottedCodes = new Dictionary<string, string>
        {
            ["staff.view"] = SelroNexPermission.StaffView,
            ["staff.manage"] = SelroNexPermission.StaffManage,
            ["customer.view"] = SelroNexPermission.CustomerView,
            ["finance.view"] = SelroNexPermission.SubmissionFinancialView,
            ["order.create"] = SelroNexPermission.SubmissionCreate,
            ["order.view_financial"] = SelroNexPermission.SubmissionFinancialView,
            ["operationlog.view"] = SelroNexPermission.LogView,
            ["store.view"] = "STORE:VIEW"
        };

        /// <summary>
        /// The owner holds every permission; others hold their role's and their own grants. A dotted
        /// name is answered by its code as well.
        /// </summary>
        public bool HasPermission(string permission)
        {
            if (string.IsNullOrEmpty(permission)) return true;
            if (IsOwner) return true;
            var granted = new HashSet<string>(SelroNexPermission.ExpandTiers(GetRoleDefaultPermissions(RoleCode ?? Role)));
            if (Permissions != null) granted.UnionWith(SelroNexPermission.ExpandTiers(Permissions));
            return granted.Contains(permission) || DottedCodes.TryGetValue(permission, out string code) && granted.Contains(code);
        }

        /// <summary>The codes of the permission catalogue's tiers (the demo's), which the role page and the staff dialog tick.</summary>
        private static readonly string[] CatalogueCodes =
        {
            "order_view_all", "order_create", "order_reassign", "cost_input", "quote_create", "price_edit",
            "flow_execute", "flow_assign", "flow_review", "account_view_own", "account_view_others", "account_settle",
            "member_manage", "warehouse_view", "invoice_create", "invoice_view", "invoice_manage",
            "analysis_view", "analysis_staff", "analysis_all"
        };

        /// <summary>
        /// The permission codes a preset role grants, with the catalogue's codes of the same grants (a
        /// leader's as the demo's member permissions give them); an unknown role grants none.
        /// </summary>
        public static List<string> GetRoleDefaultPermissions(string roleCode)
        {
            switch (roleCode)
            {
                case "owner":
                    return SelroNexPermission.All.Concat(CatalogueCodes).ToList();
                case "admin":
                    return SelroNexPermission.All.Concat(CatalogueCodes).Where(c => c != SelroNexPermission.StaffManage && c != "member_manage").ToList();
                case "leader":
                    return new List<string> { SelroNexPermission.SubmissionEdit, SelroNexPermission.StageAssign, "order_view_all", "account_view_others", "cost_input", "quote_create", "flow_assign" };
                case "warehouse_keeper":
                    return new List<string> { SelroNexPermission.SubmissionView, SelroNexPermission.StageSubmit, SelroNexPermission.MaterialManage, "order_view_all", "flow_execute", "warehouse_view" };
                case "sales_contract":
                    return new List<string> { SelroNexPermission.SubmissionCreate, SelroNexPermission.CustomerShowPhone, "order_create" };
                default:
                    return new List<string>();
            }
        }
}
}
