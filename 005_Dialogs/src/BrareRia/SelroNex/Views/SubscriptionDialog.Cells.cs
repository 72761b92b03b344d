using System.Windows;

namespace BrareRia.SelroNex.Views
{
    /// <summary>
    /// The cells of the plan comparison's 11 feature rows, in the order BuildComparisonTable adds
    /// them: AI points, cloud storage, staff, monthly orders, then the entitlements the plan
    /// grants or not.
    /// </summary>
    internal sealed partial class SubscriptionDialog
    {
        /// <summary>
        /// Each factory makes one plan's cell for one row. The number is the row's place in
        /// BuildComparisonTable.
        /// </summary>
        private static UIElement CellFactory1(PlanSummary plan)
        {
            // Monthly and yearly AI points share one cell, stacked, under a label from the
            // resource strings.
            return CreateStackedText(plan.GetAiPointsMonthlyText(), plan.GetAiPointsYearlyText(), ResourceStrings.Get(-1226128970), 13);
        }

        private static UIElement CellFactory2(PlanSummary plan)
        {
            return CreateValueText(plan.GetCloudStorageText());
        }

        private static UIElement CellFactory3(PlanSummary plan)
        {
            return CreateValueText(plan.GetMaxStaffText());
        }

        private static UIElement CellFactory4(PlanSummary plan)
        {
            // Unlimited orders show a check. Otherwise the cap itself is shown.
            return plan.HasUnlimitedOrders() ? CreateCheckIcon() : CreateValueText(plan.GetMaxOrdersText());
        }

        private static UIElement CellFactory5(PlanSummary plan)
        {
            return plan.HasMobileAccess() ? CreateCheckIcon() : CreateCrossIcon();
        }

        private static UIElement CellFactory6(PlanSummary plan)
        {
            return plan.HasPermissionManagement() ? CreateCheckIcon() : CreateCrossIcon();
        }

        private static UIElement CellFactory7(PlanSummary plan)
        {
            // A plan without it gets a cross plus a note that only the basic flow is included,
            // rather than a bare cross.
            return plan.HasDetailedOrderFlow() ? CreateCheckIcon() : CreateCrossWithNote("仅基础流程");
        }

        private static UIElement CellFactory8(PlanSummary plan)
        {
            // Rows 8 to 11 read flags from the entitlements, and each cell calls GetEntitlements
            // for itself.
            return plan.GetEntitlements().MultiStore ? CreateCheckIcon() : CreateCrossIcon();
        }

        private static UIElement CellFactory9(PlanSummary plan)
        {
            return plan.GetEntitlements().PerformanceReport ? CreateCheckIcon() : CreateCrossIcon();
        }

        private static UIElement CellFactory10(PlanSummary plan)
        {
            return plan.GetEntitlements().StaffAssignEnabled ? CreateCheckIcon() : CreateCrossIcon();
        }

        private static UIElement CellFactory11(PlanSummary plan)
        {
            return plan.GetEntitlements().WatermarkFree ? CreateCheckIcon() : CreateCrossIcon();
        }
    }
}
