/*
 * Serves the service's dashboard, store, subscription and operation-log queries from in-memory
 * sample data. Most order figures start from QueryOrders() passed through FilterOrdersForStaff and
 * then drop deleted orders before counting or summing. The currentUserId field holds the selected
 * store id. SetCurrentStoreAsync changes it and raises CurrentStoreChanged, while GetMyStoresAsync
 * and GetSubscriptionAsync read it to mark the current store and pick its plan from the
 * subscriptions map that InitializeSubscriptions fills. Operation logs are merged from the global
 * operationLog pool and every order's Logs, then filtered, sorted newest first and paged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

/// <summary>
/// 假数据实现 ISelroNexService。
/// </summary>
internal sealed partial class SelroNexService : ISelroNexService
{
    public Task<MyTasksSummary> GetMyTasksAsync()
    {
        // Keeps only non-deleted orders whose MemberId equals one fixed member id, so every count
        // below is taken within that single member's orders.
        var assigned = FilterOrdersForStaff(QueryOrders()).Where(o => !o.IsDeleted && o.MemberId == "U202506180006").ToList();
        return Task.FromResult(new MyTasksSummary
        {
            AssignedCount = assigned.Count(o => o.ProcessingStatus == "0"),
            SubmittedCount = assigned.Count(o => o.ProcessingStatus == "1"),
            ReviewingCount = assigned.Count(o => o.ProcessingStatus == "2"),
            CreatedCount = assigned.Count(o => o.ProcessingStatus == "3"),
            UrgentCount = assigned.Count(o => o.IsUrgent),
            UnassignedCount = assigned.Count(o => string.IsNullOrWhiteSpace(o.MemberId)),
            PendingAdvanceCount = assigned.Count(o => o.HasPendingAdvanceRequest == 1),
        });
    }

    public Task<DashboardStats> GetDashboardAsync()
    {
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var activeOrders = FilterOrdersForStaff(QueryOrders()).Where(o => !o.IsDeleted).ToList();
        // A null PaymentRecords list is treated as empty, so an order without payments adds
        // nothing instead of failing in SelectMany.
        var payments = activeOrders.Where(o => !o.IsDeleted)
            .SelectMany(o => o.PaymentRecords ?? new()).Where(p => !p.IsDeleted).ToList();

        var stats = new DashboardStats
        {
            TodayOrders = activeOrders.Count(o => o.CreatedAt.Date == today),
            TodayPayment = payments.Where(p => p.CreatedAt.Date == today).Sum(p => p.Amount),
            MyTasks = new MyTasksSummary
            {
                AssignedCount = activeOrders.Count(o => o.ProcessingStatus == "0"),
                SubmittedCount = activeOrders.Count(o => o.ProcessingStatus == "1"),
                ReviewingCount = activeOrders.Count(o => o.ProcessingStatus == "2"),
                CreatedCount = activeOrders.Count(o => o.ProcessingStatus == "3"),
                UrgentCount = activeOrders.Count(o => o.IsUrgent),
                UnassignedCount = activeOrders.Count(o => string.IsNullOrWhiteSpace(o.MemberId)),
                PendingAdvanceCount = activeOrders.Count(o => o.HasPendingAdvanceRequest == 1),
            },
            DispatchSummary = new DispatchSummary
            {
                UnassignedCount = QueryOrders().Count(o => string.IsNullOrWhiteSpace(o.MemberId)),
                PendingAdvanceCount = QueryOrders().Count(o => o.HasPendingAdvanceRequest == 1),
            },
            StageSummary = BuildStageCounts(activeOrders),
            MonthRevenue = activeOrders.Where(o => o.CreatedAt.Date >= monthStart).Sum(o => o.Amount),
            MonthPaid = payments.Where(p => p.CreatedAt.Date >= monthStart).Sum(p => p.Amount),
            UnpaidTotal = activeOrders.Sum(o => o.UnpaidAmount),
            UnpaidOrders = activeOrders.Count(o => o.UnpaidAmount > 0),
            SettlementRate = activeOrders.Any() ? (double)activeOrders.Count(o => o.PaymentStatus == "1") / activeOrders.Count() : 0,
            TopDebtors = activeOrders.Where(o => o.UnpaidAmount > 0)
                .GroupBy(o => o.Customer)
                .Select(g => new DebtorSummary { CustomerName = g.Key, UnpaidAmount = g.Sum(o => o.UnpaidAmount), OrderCount = g.Count() })
                .OrderByDescending(d => d.UnpaidAmount).Take(5).ToList(),
            ChannelBreakdown = payments.Where(p => p.CreatedAt.Date >= monthStart)
                .GroupBy(p => p.ChannelCode)
                .Select(g => new ChannelSummary { Channel = g.Key, Amount = g.Sum(p => p.Amount), Count = g.Count() })
                .OrderByDescending(c => c.Amount).ToList(),
        };
        return Task.FromResult(stats);
    }

    private static List<StageCountItem> BuildStageCounts(List<OrderModel> orders)
    {
        // stages and names are parallel arrays, so they must keep the same length and order. Each
        // stage's Count matches ProcessingStatus against the stage's index as a numeric code.
        var stages = new[] { "ST01", "ST02", "ST03", "ST04" };
        var names = new[] { "待分配", "进行中", "复审中", "已结算" };
        var result = new List<StageCountItem>();
        for (var i = 0; i < stages.Length; i++)
        {
            result.Add(new StageCountItem
            {
                StageCode = stages[i],
                StageName = names[i],
                Count = orders.Count(o => o.ProcessingStatus == i.ToString()),
                Color = StageColors.Fg(stages[i]),
            });
        }
        return result;
    }

    /// <summary>
    /// Any preset other than "30d" or "90d", including null, falls through to the explicit dates.
    /// </summary>
    public Task<List<DailyTrendPoint>> GetDailyTrendAsync(string? preset = null, string? startDate = null, string? endDate = null)
    {
        var today = DateTime.Today;
        DateTime from, to;
        if (preset == "30d")
        {
            // This range is 30 days inclusive of today. The "90d" branch below covers 90.
            from = today.AddDays(-29);
            to = today;
        }
        else if (preset == "90d")
        {
            from = today.AddDays(-89);
            to = today;
        }
        else
        {
            // A missing start defaults to the same 30-day window as the "30d" preset;
            // DateTime.Parse throws on text it cannot read as a date.
            from = string.IsNullOrEmpty(startDate) ? today.AddDays(-29) : DateTime.Parse(startDate);
            to = string.IsNullOrEmpty(endDate) ? today : DateTime.Parse(endDate);
        }

        // The seed comes from the range's formatted dates, so repeat calls with the same range in
        // one process return the same points.
        var rand = new Random($"{from:d}{to:d}".GetHashCode());
        var points = new List<DailyTrendPoint>();
        // Both ends are included; if from is later than to, the loop never runs and an empty list
        // is returned.
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            // Next's upper bound is exclusive, so each day gets 0 to 5 orders.
            var count = rand.Next(0, 6);
            points.Add(new DailyTrendPoint
            {
                Date = d.ToString("yyyy-MM-dd"),
                OrderCount = count,
                Amount = count * 500m + rand.Next(0, 4) * 100m,
                PaidAmount = rand.Next(0, count + 1) * 400m,
            });
        }

        return Task.FromResult(points);
    }

    /// <summary>
    /// The four stores are rebuilt on each call, so IsCurrent and PlanName always reflect the state
    /// at the time of the call.
    /// </summary>
    public Task<List<StoreInfo>> GetMyStoresAsync()
    {
        var list = new List<StoreInfo>
        {
            new() { StoreId = "S_1001", StoreName = "岩川 · 广告公司示例门店", StoreCode = "YCK_1122", AvatarUrl = string.Empty, Role = "owner", StaffCount = 3, OrderCount = 15, JoinedAt = new DateTime(2026, 01, 15), MonthRevenue = 45000, MonthPaid = 38000 },
            new() { StoreId = "S_1002", StoreName = "登大 · 广告公司示例门店", StoreCode = "TCX_0927", AvatarUrl = string.Empty, Role = "owner", StaffCount = 4, OrderCount = 15, JoinedAt = new DateTime(2026, 03, 01), MonthRevenue = 52000, MonthPaid = 41000 },
            new() { StoreId = "S_1003", StoreName = "图客户 · 广告公司示例门店", StoreCode = "CBK_8812", AvatarUrl = string.Empty, Role = "admin", StaffCount = 5, OrderCount = 15, JoinedAt = new DateTime(2026, 05, 20), MonthRevenue = 28000, MonthPaid = 19000 },
            new() { StoreId = "S_1004", StoreName = "景正远 · 广告公司示例门店", StoreCode = "JZY_6633", AvatarUrl = string.Empty, Role = "operator", StaffCount = 6, OrderCount = 15, JoinedAt = new DateTime(2026, 06, 10), MonthRevenue = 22000, MonthPaid = 15000 },
        };
        foreach (var store in list)
        {
            // currentUserId is compared with StoreId because it holds the selected store id, as
            // SetCurrentStoreAsync sets it.
            store.IsCurrent = store.StoreId == currentUserId;
            // A store with no entry or a null entry in subscriptions keeps its default PlanName.
            if (subscriptions.TryGetValue(store.StoreId, out var sub) && sub != null)
                store.PlanName = sub.PlanName;
        }

        return Task.FromResult(list);
    }

    public Task<StoreInfo> CreateStoreAsync(StoreCreateRequest request)
    {
        return Task.FromResult(new StoreInfo
        {
            StoreId = $"S_{random.Next(100, 999)}",
            StoreName = request.Name?.Trim() ?? "新门店",
            StoreCode = $"{new string((char)('A' + random.Next(26)), 4)}_{random.Next(1000, 9999)}",
            AvatarUrl = request.AvatarUrl ?? string.Empty,
            Role = "owner",
            StaffCount = 1,
            OrderCount = 0,
            JoinedAt = DateTime.Today,
            MonthRevenue = 0,
            MonthPaid = 0,
        });
    }

    /// <summary>
    /// Keys match the store ids listed by GetMyStoresAsync; the indexer overwrites, so a second
    /// call replaces entries rather than throwing.
    /// </summary>
    private void InitializeSubscriptions()
    {
        subscriptions["S_1001"] = new Subscription
        {
            PlanCode = "standard", PlanName = "专业版", Status = "active",
            Entitlements = new Entitlements
            {
                OrderFlowGranularity = "basic", StaffAssignEnabled = false, MaxStaff = 1, PerformanceReport = false, MultiStore = false,
            },
        };
        subscriptions["S_1002"] = new Subscription
        {
            PlanCode = "premium", PlanName = "企业版", Status = "active",
            Entitlements = new Entitlements
            {
                OrderFlowGranularity = "per_person", StaffAssignEnabled = true, MaxStaff = 15, PerformanceReport = true, MultiStore = false,
            },
        };
        subscriptions["S_1003"] = new Subscription
        {
            PlanCode = "pro", PlanName = "旗舰版", Status = "active",
            Entitlements = new Entitlements
            {
                OrderFlowGranularity = "per_person", StaffAssignEnabled = true, MaxStaff = 5, PerformanceReport = false, MultiStore = false,
            },
        };
        subscriptions["S_1004"] = new Subscription
        {
            PlanCode = "standard", PlanName = "专业版", Status = "active",
            Entitlements = new Entitlements
            {
                OrderFlowGranularity = "basic", StaffAssignEnabled = false, MaxStaff = 2, PerformanceReport = false, MultiStore = false,
            },
        };
    }

    /// <summary>
    /// Never returns null: a missing or empty selection, or a store with no plan, yields a basic
    /// standard plan whose Status stays unset.
    /// </summary>
    public Task<Subscription?> GetSubscriptionAsync()
    {
        if (string.IsNullOrEmpty(currentUserId) ||
            !subscriptions.TryGetValue(currentUserId, out var sub) || sub == null)
            sub = new Subscription
            {
                PlanCode = "standard", PlanName = "专业版",
                Entitlements = new Entitlements { OrderFlowGranularity = "basic" },
            };
        return Task.FromResult<Subscription?>(sub);
    }

    /// <summary>
    /// Handlers are stored in the onMessage delegate, which SetCurrentStoreAsync invokes with the
    /// new store id.
    /// </summary>
    public event Action<string?>? CurrentStoreChanged
    {
        add { onMessage += value; }
        remove { onMessage -= value; }
    }

    public Task SetCurrentStoreAsync(string? storeId)
    {
        // A null or empty id is ignored, so the selection cannot be cleared here, and choosing the
        // current store again raises no event.
        if (!string.IsNullOrEmpty(storeId) && storeId != currentUserId)
        {
            currentUserId = storeId;
            onMessage?.Invoke(storeId);
        }

        return Task.FromResult<object?>(null);
    }


    // ========== 操作日志（假数据） ==========
    private static OperationLogEntry CreateLogEntry(string et, string eid, string? display, string op, string action,
        LogLevel level, string desc, string? field = null, string? oldVal = null, string? newVal = null, string? reason = null)
    {
        // OperatorName keeps the raw op text even when FindStaffBrief resolves a staff member.
        var resolvedOp = FindStaffBrief(op);
        return new OperationLogEntry
        {
            LogId = Guid.NewGuid().ToString("N"),
            EntityType = et, EntityId = eid, EntityDisplay = display,
            OperatorMemberId = resolvedOp?.MemberId, OperatorName = op, OperatorMember = resolvedOp,
            Action = action, Level = level, Description = desc,
            FieldChanged = field,
            OldValue = oldVal, NewValue = newVal, Reason = reason,
            Timestamp = DateTime.Now,
        };
    }

    public Task<OperationLogPageResult> GetOperationLogsAsync(
        DateTime? startDate, DateTime? endDate, string? entityType, int? memberId,
        LogLevel? level, string? keyword, int pageIndex, int pageSize)
    {
        // 聚合：全局日志池 + 所有订单自身挂载的 Logs。
        // 用 LogId 去重，避免订单上的日志在两处都出现。
        var seen = new HashSet<string>();
        var all = new List<OperationLogEntry>();
        void Add(OperationLogEntry e) {
            // A null LogId is keyed as an empty string, so only the first entry without an id
            // survives; because the global pool is added first, its copy wins over an order's
            // copy.
            if (seen.Add(e.LogId ?? string.Empty)) all.Add(e);
        }
        foreach (var e in operationLog) Add(e);
        foreach (var order in orders)
            if (order.Logs != null)
                foreach (var e in order.Logs) Add(e);

        IEnumerable<OperationLogEntry> q = all;
        // Both date bounds are inclusive, and either may be left out.
        if (startDate.HasValue) q = q.Where(l => l.Timestamp >= startDate.Value);
        if (endDate.HasValue) q = q.Where(l => l.Timestamp <= endDate.Value);
        if (!string.IsNullOrEmpty(entityType)) q = q.Where(l => l.EntityType == entityType);
        // OperatorMemberId is left null by CreateLogEntry when the operator name matches no staff
        // member, so such entries never match a member filter.
        if (memberId.HasValue) q = q.Where(l => l.OperatorMemberId == memberId);
        if (!string.IsNullOrEmpty(keyword))
        {
            // The keyword and each field are lowercased before a substring test, so matching
            // ignores case across Action, Description, EntityDisplay, FieldChanged and Reason.
            var kw = keyword.Trim().ToLower();
            q = q.Where(l => (l.Action ?? "").ToLower().Contains(kw)
                || (l.Description ?? "").ToLower().Contains(kw)
                || (l.EntityDisplay ?? "").ToLower().Contains(kw)
                || (l.FieldChanged ?? "").ToLower().Contains(kw)
                || (l.Reason ?? "").ToLower().Contains(kw));
        }
        if (level.HasValue) q = q.Where(l => l.Level == level.Value);

        var ordered = q.OrderByDescending(l => l.Timestamp).ToList();
        // Non-positive paging input is corrected to 30 items per page and the first page.
        if (pageSize < 1) pageSize = 30;
        if (pageIndex < 1) pageIndex = 1;

        return Task.FromResult(new OperationLogPageResult
        {
            Items = ordered.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList(),
            TotalCount = ordered.Count,
        });
    }
}
