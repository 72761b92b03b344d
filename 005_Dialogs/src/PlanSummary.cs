/*
 * Wraps one PlanInfo and exposes its fields as flags and display text; every accessor reads
 * through GetPlan, and the entitlement accessors go through GetEntitlements.
 */
using DrareriaShared.UI.Models;

internal sealed class PlanSummary
{
    private readonly PlanInfo plan;

    public PlanSummary(PlanInfo plan)
    {
        this.plan = plan;
    }

    public PlanInfo GetPlan()
    {
        return plan;
    }

    public Entitlements GetEntitlements()
    {
        // A null Entitlements is replaced by a fresh default instance, so the entitlement
        // accessors below can read fields without a null check.
        return GetPlan().Entitlements ?? new Entitlements();
    }

    public string GetPlanCode()
    {
        return GetPlan().PlanCode;
    }

    public string Name
    {
        get { return GetPlan().PlanName; }
    }

    public bool IsCurrent
    {
        get { return GetPlan().IsCurrent; }
    }

    public bool IsUpgradable()
    {
        return GetPlan().Upgradable;
    }

    public bool IsTrialPlan()
    {
        return GetPlanCode() == ResourceStrings.fqv(-1226158703) || GetPlanCode() == ResourceStrings.fqv(-1226161509);
    }

    public string GetYearlyPriceText()
    {
        // The yearly price is stored in fen and divided by 100 before formatting, so 12900 fen
        // becomes the decimal 129 before the format string is applied.
        return ResourceStrings.fqv(-1226143452) + ((decimal)GetPlan().PriceYearlyFen / new decimal(100)).ToString(ResourceStrings.fqv(-1226143396)) + ResourceStrings.fqv(-1226143407);
    }

    public string GetAiPointsMonthlyText()
    {
        return GetPlan().AiPointsMonthly.ToString() + ResourceStrings.fqv(-1226143422);
    }

    public string GetAiPointsYearlyText()
    {
        // Scales the monthly figure to a year and then divides by 100, so 250 monthly gives 250 *
        // 12 / 100 = 30.
        return ResourceStrings.fqv(-1226143373) + (GetPlan().AiPointsMonthly * 12 / 100).ToString();
    }

    public string GetCloudStorageText()
    {
        return GetEntitlements().CloudStorageGB.ToString() + ResourceStrings.fqv(-1226143390);
    }

    public string GetMaxStaffText()
    {
        return GetEntitlements().MaxStaff.ToString() + ResourceStrings.fqv(-1226143080);
    }

    public bool HasUnlimitedOrders()
    {
        // Zero, negative values and anything from 999999 up all count as unlimited.
        return GetEntitlements().MaxMonthlyOrders <= 0 || GetEntitlements().MaxMonthlyOrders >= 999999;
    }

    public string GetMaxOrdersText()
    {
        // Prints the stored number as it is and does not consult HasUnlimitedOrders.
        return ResourceStrings.fqv(-1226143091) + GetEntitlements().MaxMonthlyOrders.ToString() + ResourceStrings.fqv(-1226143099);
    }

    public bool HasMobileAccess()
    {
        return GetEntitlements().MobileAccess;
    }

    public bool HasPermissionManagement()
    {
        return GetEntitlements().PermissionManagement;
    }

    public bool HasDetailedOrderFlow()
    {
        return GetEntitlements().OrderFlowGranularity == ResourceStrings.fqv(-1226158662);
    }
}
