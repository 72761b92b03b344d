/*
 * Holds the in-memory order side of the store service: seeding staff, shop settings and operation
 * logs, and serving paged order and recycle-bin queries. Each query starts from QueryOrders and is
 * narrowed to the current user's permissions in FilterOrdersForStaff. Keyword, date and status
 * filters follow, then sorting and a page slice. The methods read and write the shared orders,
 * payments, staffMembers and operationLog lists. AttachOperationLogs indexes orders 0 to 3
 * directly, so those orders must be seeded before it runs. CollectUniqueLogs then merges order
 * logs not yet in operationLog, matched by LogId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

// 内存门店服务，用于演示和开发
internal sealed partial class SelroNexService : ISelroNexService
{
    // 填充初始操作日志
    private void AttachOperationLogs()
    {
        // Orders 0 to 3 are indexed directly, so fewer than four orders makes this throw. The
        // receipt entry is built only when a payment exists and is null otherwise.
        var allLogs = new List<OperationLogEntry>
        {
            CreateLogEntry("订单",   orders[0].OrderNo,        orders[0].CustomerName + " · " + orders[0].ProductSummary, "Admin", "创建订单", LogLevel.Attention, "手动开单，指派给马嘉祺", "Order",       string.Empty,          string.Empty,  string.Empty),
            CreateLogEntry("订单",   orders[1].OrderNo,        orders[1].CustomerName + " · " + orders[1].ProductSummary, "Admin", "指派员工", LogLevel.Attention, "指派给丁程鑫",         "Order",       "马嘉祺",              "丁程鑫",      null),
            CreateLogEntry("订单",   orders[2].OrderNo,        orders[2].CustomerName + " · " + orders[2].ProductSummary, "Admin", "指派员工", LogLevel.Attention, "指派给马嘉祺",         "Order",       "（未指定）",           "马嘉祺",      string.Empty),
            payments.Count > 0 ? CreateLogEntry("账目",  payments[0].ReceiptNo,    string.Format("小票 {0} | 应收 ¥{1} | 张三丰", payments[0].ReceiptNo, payments[0].TotalAmount, payments[0].CustomerName), "Admin", "开立小票", LogLevel.Attention, string.Format("杂项小票：¥{0}", payments[0].TotalAmount, payments[0].ReceiptNo), string.Empty, string.Empty, string.Empty, string.Empty) : null,
            CreateLogEntry("订单",   orders[3].OrderNo,        orders[3].CustomerName + " · " + orders[3].ProductSummary, "Admin", "删除订单", LogLevel.Critical, "误操作", null, null, null, "订单已移入回收站，可手动恢复"),
            CreateLogEntry("门店",   "MENBER-CHANGE",           "成员变更", "Admin", "成员变更", LogLevel.Critical, "钱管家吴彦祖 在「唯有新」门店绑定",           string.Empty,          "设备锚定: PC-ADMIN-RST · WX-SSO:wx_5f8a*89b2",    string.Empty, null),
            CreateLogEntry("门店",   "MENBER-AUTH",             "权限开通", "Admin", "管理员明晰实业", LogLevel.Routine, "确保车间及核算流程规范化",                null,                  null,          null, null),
        };

        // Null slots, such as the receipt entry when there are no payments, are dropped before
        // anything is stored.
        operationLog.AddRange(allLogs.Where(l => l != null));

        // 把订单类日志挂到对应订单上
        foreach (var log in allLogs.Where(l => l != null))
        {
            // Only order-type entries are attached to orders; store and receipt entries live only
            // in the global log.
            if (log.EntityType == "订单")
            {
                // Matching is by order number. An entry whose order is not found, or whose order
                // has a null Logs list, stays only in operationLog.
                var order = orders.FirstOrDefault(o => o.OrderNo == log.EntityId);
                if (order != null)
                    order.Logs?.Add(log);
            }
        }
    }

    // 把订单上尚未收录的日志汇总到操作日志
    private void CollectUniqueLogs()
    {
        foreach (var order in orders)
        {
            // Orders without a log list are skipped rather than treated as empty.
            if (order.Logs == null) continue;
            foreach (var log in order.Logs)
            {
                // Entries are checked against operationLog by LogId. An entry with a null or empty
                // LogId has nothing to compare, so it is added without a check.
                if (string.IsNullOrEmpty(log.LogId) || !operationLog.Any(l => l.LogId == log.LogId))
                {
                    operationLog.Add(log);
                }
            }
        }
    }

    // 播种默认员工
    private void SeedStaff()
    {
        // Member 1 must stay first, because FilterOrdersForStaff falls back to staffMembers[0]
        // when the current user cannot be resolved.
        staffMembers.Add(new StaffMember { MemberId = 1, StaffNo = "S-001", Nickname = "Admin", Role = "老板", RoleCode = "BOSS", JoinedAt = new DateTime(2026, 1, 15), LastActive = DateTime.Now.AddHours(-2), IsActive = true, IsOwner = true, CanViewProfit = true, CanExportCustomers = true, CanDeleteOrders = true, CanManageStaff = true, CanPayment = true, CanEditPricing = true });
        staffMembers.Add(new StaffMember { MemberId = 2, StaffNo = "S-002", Nickname = "丁程鑫", Role = "业务员", RoleCode = "SALE", JoinedAt = new DateTime(2026, 3, 1), LastActive = DateTime.Now.AddMinutes(-30), IsActive = true, CanViewProfit = false, CanExportCustomers = false, CanDeleteOrders = false, CanManageStaff = false, CanPayment = true, CanEditPricing = false });
        staffMembers.Add(new StaffMember { MemberId = 3, StaffNo = "S-003", Nickname = "刘耀文", Role = "打印员", RoleCode = "PRINT", JoinedAt = new DateTime(2026, 5, 10), LastActive = DateTime.Now.AddHours(-1), IsActive = true, CanCreateOrder = false, CanEditOrder = true, CanViewProfit = false, CanExportCustomers = false, CanDeleteOrders = false, CanManageStaff = false, CanPayment = false, CanEditPricing = false });
        // This inactive member sets no permission flags, so it keeps the StaffMember defaults.
        staffMembers.Add(new StaffMember { MemberId = 4, StaffNo = "S-004", Nickname = "马嘉祺(离职)", Role = "打印员", RoleCode = "PRINT", JoinedAt = new DateTime(2026, 6, 20), LastActive = DateTime.Now.AddDays(-9), IsActive = false });
        staffMembers.Add(new StaffMember { MemberId = 5, StaffNo = "S-005", Nickname = "钱管家", Role = "老板", RoleCode = "BOSS", JoinedAt = new DateTime(2026, 2, 1), LastActive = DateTime.Now.AddHours(-3), IsActive = true, CanViewProfit = true, CanExportCustomers = true, CanDeleteOrders = true, CanManageStaff = true, CanPayment = true, CanEditPricing = true });
        staffMembers.Add(new StaffMember { MemberId = 6, StaffNo = "S-006", Nickname = "吴彦祖", Role = "业务员", RoleCode = "SALE", JoinedAt = new DateTime(2026, 4, 15), LastActive = DateTime.Now.AddMinutes(-15), IsActive = true, CanViewProfit = false, CanExportCustomers = false, CanDeleteOrders = false, CanManageStaff = false, CanPayment = true, CanEditPricing = false });
    }

    // 默认店铺设置
    private void SeedSettings()
    {
        // The whole shopSettings object is replaced, not updated field by field.
        shopSettings = new ShopSettings
        {
            ShopName = "唯有新",
            Address = "顺义区杨镇xx工业园xxx号",
            ContactPhone = "13312345678",
            ShopCode = "D29837",
            AvatarUrl = string.Empty
        };
    }

    // 从数组中返回一个随机元素
    private T PickRandom<T>(T[] arr)
    {
        // random.Next(n) returns 0 to n-1, so every index is reachable. With an empty array there
        // is no valid index and the access throws.
        return arr[random.Next(arr.Length)];
    }

    // 根据当前登录用户的权限过滤订单
    private IEnumerable<OrderModel> FilterOrdersForStaff(IEnumerable<OrderModel> query)
    {
        StaffMember staffMember;
        // currentUserId is mapped to a member id through StaffIndexByNo, then to the member
        // record. Either miss falls back to the first seeded member, so staffMembers must not be
        // empty.
        if (!StaffIndexByNo.TryGetValue(currentUserId, out int memberId))
        {
            // 兜底 - 默认第一个员工（老板）
            staffMember = staffMembers[0];
        }
        else
        {
            staffMember = staffMembers.FirstOrDefault(s => s.MemberId == memberId)
                         ?? staffMembers[0];
        }

        // 老板有"全部订单"权限 - 不过滤
        if (staffMember.HasPermission("OrdersViewAll")) return query;

        // 员工只能看到自己创建的或被指派给他们的
        bool createdByOnly = true;
        bool includeAssignee = true;
        if (!createdByOnly && !includeAssignee) return Enumerable.Empty<OrderModel>();

        // Nicknames are compared, not ids: an order is shown when the user's Nickname equals
        // CreatorAccount or AssignedTo. The filter is deferred and runs when the caller
        // enumerates.
        return query.Where(o => (createdByOnly && o.CreatorAccount == staffMember.Nickname)
                             || (includeAssignee && o.AssignedTo == staffMember.Nickname));
    }

    // 订单查询的数据源
    private IEnumerable<OrderModel> QueryOrders() => orders.Where(IsOwnedByCurrentUser);

    /// <summary>
    /// Returns one page of orders plus summary counts. Filtering runs in a fixed order: staff
    /// scope, receipt, dates, keyword, cancelled split, stage, design, flags, print status.
    /// </summary>
    public Task<OrderPageResult> GetOrdersAsync(string printStatus, string keyword, DateTime? dateFrom, DateTime? dateTo, string sortField, bool isAscending, int pageNo, int pageSize, string status = null, string design = null, bool isPrened = false, bool isRedone = false, bool isInqueried = false, bool isReimported = false, bool isReqPrint = false, bool isCancelled = false, bool isPrintExp = false, string receiptSearch = null)
    {
        // Staff scoping comes first, so every later filter and count covers only orders this user
        // may see.
        var query = FilterOrdersForStaff(QueryOrders());

        if (!string.IsNullOrEmpty(receiptSearch))
            query = query.Where(o => o.ReceiptNo.Contains(receiptSearch));

        // Only calendar dates are compared, so both bounds are inclusive. With dateFrom at 14:00
        // on a day, an order created at 09:00 that day still passes.
        if (dateFrom.HasValue)
            query = query.Where(o => o.CreatedAt.Date >= dateFrom.Value.Date);

        if (dateTo.HasValue)
            query = query.Where(o => o.CreatedAt.Date <= dateTo.Value.Date);

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // The keyword is trimmed and lower-cased once. Null fields are read as empty strings,
            // so they never throw.
            var kw = keyword.Trim().ToLower();
            query = query.Where(o =>
                (o.OrderNo ?? "").ToLower().Contains(kw) ||
                (o.CustomerName ?? "").ToLower().Contains(kw) ||
                (o.ProductSummary ?? "").ToLower().Contains(kw) ||
                (o.WechatSourceName ?? "").ToLower().Contains(kw));
        }

        // The set is materialised once here. Cancelled orders are counted from it before being
        // removed from visible, so CancelledCount ignores the stage, design, flag and print-status
        // filters below.
        var all = query.ToList();
        int cancelledCount = all.Count(o => o.PrintStatus == "已作废");
        var visible = all.Where(o => o.PrintStatus != "已作废").ToList();

        // The stage tabs send their own codes ("Ph1" for 待设计), matched by the status they name.
        if (!string.IsNullOrEmpty(status))
            visible = visible.Where(o => OrderStatus.ToDisplay(o.Status) == OrderStatus.ToDisplay(status)).ToList();

        // Design status must match exactly, with no case folding.
        if (!string.IsNullOrEmpty(design))
            visible = visible.Where(o => o.DesignStatus == design).ToList();

        // 按 Flags 过滤
        if (isPrened)
            visible = visible.Where(o => o.OrderFlags == 4).ToList();
        else if (isRedone)
            visible = visible.Where(o => o.OrderFlags == 2).ToList();
        else if (isInqueried)
            visible = visible.Where(o => o.OrderFlags > 0).ToList();
        else if (isReimported)
            visible = visible.Where(o => o.OrderFlags == 5).ToList();

        // Unlike the else-if chain above, where only the first set flag applies, these three are
        // independent and each narrows the result further.
        if (isReqPrint)
            visible = visible.Where(o => o.OrderFlags <= 0).ToList();
        if (isCancelled)
            visible = visible.Where(o => o.PrintStatus == "已作废").ToList();
        if (isPrintExp)
            visible = visible.Where(o => o.OrderFlags == 3).ToList();

        // 按打印状态筛选
        var filtered = string.IsNullOrEmpty(printStatus) || printStatus == "全部"
            ? visible
            : printStatus == "搜索待查"
                ? visible.Where(o => o.OrderFlags > 0).ToList()
                : visible.Where(o => o.PrintStatus == printStatus).ToList();

        // PrioritySortValue always sorts ascending first. isAscending only flips the secondary key
        // chosen by sortField.
        var ordered = (isAscending
            ? filtered.OrderBy(o => o.PrioritySortValue).ThenBy(o => GetOrderFieldValue(o, sortField))
            : filtered.OrderBy(o => o.PrioritySortValue).ThenByDescending(o => GetOrderFieldValue(o, sortField))).ToList();

        // Invalid paging falls back to 20 per page and page 1. For pageNo 3 and pageSize 20, the
        // slice skips 40 orders and takes up to 20, and a page past the end is empty.
        if (pageSize < 1) pageSize = 20;
        if (pageNo < 1) pageNo = 1;
        var scoped = ordered
            .Skip((pageNo - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        // TotalCount is the filtered count before paging. The design and completed counts use
        // visible, so they ignore printStatus but reflect the stage, design and flag filters.
        return Task.FromResult(new OrderPageResult
        {
            Items = scoped,
            TotalCount = filtered.Count,
            PendingDesignCount = visible.Count(o => o.OrderFlags == 0),
            CompletedCount = visible.Count(o => o.OrderFlags == 1),
            CancelledCount = cancelledCount
        });
    }

    /// <summary>
    /// Lists only voided orders the current user may see. It uses the same keyword and inclusive
    /// date rules as GetOrdersAsync, but there is no receipt search.
    /// </summary>
    public Task<OrderPageResult> GetRecycleBinAsync(string keyword, DateTime? dateFrom, DateTime? dateTo, int pageNo, int pageSize)
    {
        var query = FilterOrdersForStaff(QueryOrders());
        var recycled = query.Where(o => o.PrintStatus == "已作废");

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            var kw = keyword.Trim().ToLower();
            recycled = recycled.Where(o =>
                (o.OrderNo ?? "").ToLower().Contains(kw) ||
                (o.CustomerName ?? "").ToLower().Contains(kw) ||
                (o.WechatSourceName ?? "").ToLower().Contains(kw) ||
                (o.ProductSummary ?? "").ToLower().Contains(kw));
        }

        if (dateFrom.HasValue)
            recycled = recycled.Where(o => o.CreatedAt.Date >= dateFrom.Value.Date);

        if (dateTo.HasValue)
            recycled = recycled.Where(o => o.CreatedAt.Date <= dateTo.Value.Date);

        // Results are always newest first; this method takes no sort arguments.
        var ordered = recycled.OrderByDescending(o => o.CreatedAt).ToList();

        // Paging uses the same fallbacks as GetOrdersAsync: page size 20 and page 1.
        if (pageSize < 1) pageSize = 20;
        if (pageNo < 1) pageNo = 1;
        var scoped = ordered
            .Skip((pageNo - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        // Every order here is voided, so TotalCount and CancelledCount are the same pre-paging
        // number.
        return Task.FromResult(new OrderPageResult
        {
            Items = scoped,
            TotalCount = ordered.Count,
            CancelledCount = ordered.Count
        });
    }
}
