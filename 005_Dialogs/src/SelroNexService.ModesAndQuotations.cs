/*
 * Runs order workflow actions against in-memory collections, such as skipping an order to
 * completion and switching its mode, and builds sample statistics rows. Each mutating method finds
 * the order by number in the shared `orders` list and edits that object in place. It then records
 * one log entry both on the order's own `Logs` and in the shared `operationLog`. Quotation,
 * statement-preview and dialog operations are not served here and throw instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI.Services;
using DrareriaShared.UI.Models;

internal sealed partial class SelroNexService : ISelroNexService
{
    /// <summary>
    /// Returns null when no order matches or it has no Stages. Stages already "skipped" stay as
    /// they are. The finish stage becomes "completed", and every other stage gets a ReviewedAt
    /// time. For example, stage statuses pending, qa and a finish stage end as approved, skipped
    /// and completed.
    /// </summary>
    public Task<OrderModel> SkipToCompleteAsync(string orderNo)
    {
        var order = orders.FirstOrDefault(x => x.OrderNo == orderNo);
        if (order?.Stages == null)
            return Task.FromResult<OrderModel>(null);
        // This single brief object is assigned to every approved stage, so all of them share one
        // reference.
        var mockAssignee = new StaffMemberBrief { MemberId = 0, StaffNo = "MOCK", Nickname = "Mock" };
        foreach (var s in order.Stages)
        {
            if (s.Status == "skipped") continue;
            if (s.StageCode == Constant.StageFinish) s.Status = "completed";
            else
            {
                if (s.Status == "qa") s.Status = "skipped";
                else
                {
                    s.Status = "approved";
                    s.Assignee = mockAssignee;
                }
                s.ReviewedAt = DateTime.Now;
            }
        }
        order.Status = "completed";
        order.CompletedAt = DateTime.Now;
        // No stage stays current once the order is completed.
        order.CurrentStage = null;
        var log = new OperationLogEntry
        {
            LogId = Guid.NewGuid().ToString(),
            EntityType = "order",
            EntityId = orderNo,
            OperatorName = "Mock",
            OperatorMember = FindStaffBrief("Mock"),
            Action = "skip_to_complete",
            Level = LogLevel.Routine,
            Description = "Mock 跳转完工（无持久化）",
            Timestamp = DateTime.Now
        };
        // When the order has no Logs list, the entry is kept only in operationLog.
        order.Logs?.Add(log);
        operationLog.Add(log);
        return Task.FromResult(order);
    }

    /// <summary>
    /// Returns null for a missing or cancelled order, or for any target mode other than
    /// "SUBMITTED".
    /// </summary>
    public Task<OrderModel> ChangeOrderModeAsync(string orderNo, string targetMode, string staffEmployeeNo = null)
    {
        var order = orders.FirstOrDefault(x => x.OrderNo == orderNo);
        if (order == null || order.Status == "cancelled")
            return Task.FromResult<OrderModel>(null);
        // This check comes before the "SUBMITTED" check. An order already in the requested mode is
        // returned unchanged with no log entry, even when that mode is not "SUBMITTED".
        if (order.OrderMode == targetMode)
            return Task.FromResult(order);
        // The order detail's 转为正式 sends "SUBMITTED".
        if (targetMode != "SUBMITTED")
            return Task.FromResult<OrderModel>(null);

        order.OrderMode = targetMode;
        order.UpdatedAt = DateTime.Now;

        var log = new OperationLogEntry
        {
            LogId = Guid.NewGuid().ToString(),
            EntityType = "order",
            EntityId = orderNo,
            OperatorName = "Mock",
            OperatorMember = FindStaffBrief("Mock"),
            Action = "change_mode",
            Level = LogLevel.Attention,
            Description = "将 订单转换为 换图逻辑 VIP（Mock 仅内存）",
            Timestamp = DateTime.Now
        };
        order.Logs?.Add(log);
        operationLog.Add(log);
        return Task.FromResult(order);
    }

    public Task<QuotationGenerateResult> GenerateQuotationAsync(
        string orderNo,
        string subtitleTemplateNameChinese,
        bool printWatermarkLine,
        bool showDesignImages)
    {
        // Quotation and statement generation need a server, so these methods always throw here.
        throw new InvalidOperationException("报价版下载仅在正式适配模式下可用（需服务端生成）。");
    }

    public Task<QuotationPreviewTokenResult> GenerateQuotationPreviewTokenAsync(string orderNo)
    {
        throw new InvalidOperationException("报价版下载仅在正式适配模式下可用（需服务端生成）。");
    }

    public Task<StatementPreviewTokenResult> CreateStatementPreviewTokenAsync(
        string staffNo,
        DateTime? calendarDayYmdInclusive,
        DateTime? statementPeriodMonthDay)
    {
        throw new InvalidOperationException("报税申报表预览仅在正式适配模式下可用（需服务端生成）。");
    }

    /// <summary>
    /// These are explicit interface implementations, so callers reach them only through an
    /// ISelroNexService reference.
    /// </summary>
    Task<OrderModel> ISelroNexService.ShowNewOrderDialogAsync(object dialogService, OrderModel draft, DesignSubmitData designSubmitData)
    {
        throw new NotSupportedException("开单弹窗仅当 ISelroNexService 绑定 HttpSelroNexApiClient 时打开。");
    }

    Task<OrderLineModel> ISelroNexService.ShowProductEditDialogAsync(object dialogService, OrderLineModel line, List<Product> products, List<Material> materials, List<string> usedProductNos, List<OrderAttachment> pastedImages, bool existingDesignApplies, bool previousExistingDesignApplies)
    {
        throw new NotSupportedException("开单弹窗仅当 ISelroNexService 绑定 HttpSelroNexApiClient 时打开。");
    }

    /// <summary>
    /// Returns false when the order number has no entry in orderGroups.
    /// </summary>
    private bool IsOwnedByCurrentUser(OrderModel order)
    {
        return orderGroups.TryGetValue(order.OrderNo, out var emp)
               && emp == currentOrderGroup;
    }

    private CustomerTag FindCustomerTag(string tagId)
        => customerTags.FirstOrDefault(t => t.TagId == tagId);

    /// <summary>
    /// The numbers are random. OrderCount is 5–49 and TotalAmount is 5000–99999. AvgCycleDays falls
    /// in [1, 8) rounded to one decimal, so NextDouble 0.5 gives 4.5.
    /// </summary>
    private PerformanceItem BuildPerformanceItem(StaffMember s) => new PerformanceItem
    {
        MemberId = s.MemberId,
        StaffNo = s.StaffNo,
        Nickname = s.Nickname,
        RoleName = s.Role,
        OrderCount = random.Next(5, 50),
        TotalAmount = random.Next(5000, 100000),
        AvgCycleDays = Math.Round(random.NextDouble() * 7 + 1, 1)
    };

    /// <summary>
    /// If FindStaffBrief finds no match, a minimal brief is built from the staff number and
    /// nickname. UsageCount is 0–29 and TotalPoints is 0–899.
    /// </summary>
    private AiUsageItem BuildAiUsageItem(StaffMember s) => new AiUsageItem
    {
        OperatorMemberId = s.MemberId,
        OperatorName = s.Nickname,
        StaffNo = s.StaffNo,
        OperatorMember = FindStaffBrief(s.Nickname) ?? new StaffMemberBrief
        {
            StaffNo = s.StaffNo,
            Nickname = s.Nickname
        },
        UsageCount = random.Next(0, 30),
        TotalPoints = random.Next(0, 900)
    };
}
