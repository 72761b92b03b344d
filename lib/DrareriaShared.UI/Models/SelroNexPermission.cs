using System.Collections.Generic;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// The store's permission codes ("AREA:ACTION"). Within an area the tiers VIEW, EDIT and MANAGE
    /// build on each other: a higher tier includes the lower ones.
    /// </summary>
    public static class SelroNexPermission
    {
        public const string SubmissionView = "SUBMISSION:VIEW";
        public const string SubmissionCreate = "SUBMISSION:CREATE";
        public const string SubmissionEdit = "SUBMISSION:EDIT";
        public const string SubmissionDelete = "SUBMISSION:DELETE";
        public const string SubmissionDispatch = "SUBMISSION:DISPATCH";
        public const string SubmissionFinancialView = "SUBMISSION:FINANCIAL_VIEW";
        public const string SubmissionRecordPayment = "SUBMISSION:RECORD_PAYMENT";
        public const string SubmissionViewPayment = "SUBMISSION:VIEW_PAYMENT";
        public const string SubmissionVoidPayment = "SUBMISSION:VOID_PAYMENT";
        /// <summary>
        /// This code's action is not a tier, so ExpandTiers adds nothing for it.
        /// </summary>
        public const string PricingCompleteOverride = "APP_MENU:SELRONEX_PRICING_COMPLETE_OVERRIDE";
        public const string StageSubmit = "STAGE:SUBMIT";
        public const string StageReview = "STAGE:REVIEW";
        public const string StageAssign = "STAGE:ASSIGN";
        public const string StageAdvance = "STAGE:ADVANCE";
        public const string CustomerView = "CUSTOMER:VIEW";
        public const string CustomerEdit = "CUSTOMER:EDIT";
        public const string CustomerShowPhone = "CUSTOMER:SHOW_PHONE";
        public const string CustomerTagManage = "CUSTOMER:TAG_MANAGE";
        public const string CustomerTagAssign = "CUSTOMER:TAG_ASSIGN";
        public const string ProductManage = "PRODUCT:MANAGE";
        public const string MaterialManage = "MATERIAL:MANAGE";
        public const string PriceBookManage = "PRICEBOOK:MANAGE";
        public const string StaffView = "STAFF:VIEW";
        public const string StaffManage = "STAFF:MANAGE";
        public const string RoleView = "ROLE:VIEW";
        public const string StoreEdit = "STORE:EDIT";
        public const string LogView = "LOG:VIEW";
        public const string DashboardView = "DASHBOARD:VIEW";
        public const string DashboardKpi = "DASHBOARD:KPI";

        /// <summary>
        /// GetRoleDefaultPermissions builds the owner and admin roles from this list, so a new code
        /// must be added here as well.
        /// </summary>
        public static readonly string[] All =
        {
            SubmissionView, SubmissionCreate, SubmissionEdit, SubmissionDelete, SubmissionDispatch,
            SubmissionFinancialView, SubmissionRecordPayment, SubmissionViewPayment, SubmissionVoidPayment,
            PricingCompleteOverride, StageSubmit, StageReview, StageAssign, StageAdvance,
            CustomerView, CustomerEdit, CustomerShowPhone, CustomerTagManage, CustomerTagAssign,
            ProductManage, MaterialManage, PriceBookManage, StaffView, StaffManage, RoleView, StoreEdit,
            LogView, DashboardView, DashboardKpi
        };

        /// <summary>
        /// Order is the rank: a code's index here decides which tiers are added below it.
        /// </summary>
        private static readonly string[] Tiers = { "VIEW", "EDIT", "MANAGE" };

        /// <summary>The codes with every lower tier of the same area added.</summary>
        public static List<string> ExpandTiers(IEnumerable<string> codes)
        {
            var result = new List<string>();
            if (codes == null) return result;
            foreach (var code in codes)
            {
                if (string.IsNullOrEmpty(code)) continue;
                // Each code appears once, in first-seen order, whether it was given or added as a
                // lower tier.
                if (!result.Contains(code)) result.Add(code);
                // A code without a colon, such as a catalogue code, is kept as given and nothing
                // is added.
                int colon = code.IndexOf(':');
                if (colon < 0) continue;
                string area = code.Substring(0, colon);
                // Matching is case-sensitive. A non-tier action such as CREATE gives -1, and VIEW
                // gives 0; both add nothing. PRODUCT:MANAGE adds PRODUCT:VIEW and PRODUCT:EDIT. An
                // added code need not be in All.
                int tier = System.Array.IndexOf(Tiers, code.Substring(colon + 1));
                for (int i = 0; i < tier; i++)
                {
                    string lower = area + ":" + Tiers[i];
                    if (!result.Contains(lower)) result.Add(lower);
                }
            }
            return result;
        }
    }
}
