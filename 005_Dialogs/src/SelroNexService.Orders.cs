/*
 * Keeps orders and customers in in-memory lists and answers the UI's order and customer calls with
 * already-completed tasks. The dispatch query filters, sorts and pages the orders and also returns
 * per-status counts. Cancel and restore work as a pair: cancel saves the current status in
 * PreviousStatus, and restore reads it back, and both add the same log entry to the order's Logs
 * and to the shared operationLog. Creating an order assigns the next sequence number, records the
 * current group in orderGroups and registers the customer's phone. Line edits and deletions
 * recompute the order total.
 */
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// 订单与客户的内存数据服务
/// </summary>
internal sealed partial class SelroNexService : ISelroNexService
{
    public Task<OrderPageResult> GetDispatchListAsync(
        string orderNo, string customerPhone, bool onlyPending, bool onlyInProgress,
        bool onlySubmitted, bool onlyRejected, bool onlyNeedSurvey, bool onlyPendingAdvance,
        bool onlyActive, string keyword,
        DateTime? startTime, DateTime? endTime, string mode, bool sortByUrgency,
        int pageNo, int pageSize)
    {
        // Cancelled orders of Normal urgency are dropped here, while cancelled orders of any other
        // urgency stay in the list.
        var result = FilterOrdersForStaff(QueryOrders()).Where(o => !(o.Urgency == OrderUrgency.Normal && o.Status == OrderStatus.Cancelled)).ToList();

        // Order number and phone matches are case-sensitive substring checks, unlike the keyword
        // below, which is lowercased.
        if (!string.IsNullOrEmpty(orderNo))
            result = result.Where(o => o.OrderNo.Contains(orderNo)).ToList();
        if (!string.IsNullOrEmpty(customerPhone))
            result = result.Where(o => (o.CustomerPhone ?? "").Contains(customerPhone)).ToList();
        if (!string.IsNullOrEmpty(keyword))
        {
            // A keyword of only spaces passes the empty check but trims to "", and every order
            // contains "", so nothing is filtered out.
            var kw = keyword.Trim().ToLower();
            result = result.Where(o =>
                (o.OrderNo ?? "").ToLower().Contains(kw) ||
                (o.CustomerName ?? "").ToLower().Contains(kw) ||
                (o.CustomerPhone ?? "").ToLower().Contains(kw) ||
                (o.OrderName ?? "").ToLower().Contains(kw) ||
                (o.ProductSummary ?? "").ToLower().Contains(kw)
            ).ToList();
        }
        // Both bounds are inclusive, so an order created exactly at startTime or endTime is kept.
        if (startTime.HasValue)
            result = result.Where(o => o.CreatedAt >= startTime.Value).ToList();
        if (endTime.HasValue)
            result = result.Where(o => o.CreatedAt <= endTime.Value).ToList();

        // Only the first true flag in this chain is applied; onlyPending wins over onlyInProgress
        // and so on. The three flags after it are independent and combine with this result.
        if (onlyPending) result = result.Where(o => o.Status == OrderStatus.Pending).ToList();
        else if (onlyInProgress) result = result.Where(o => o.Status == OrderStatus.InProgress).ToList();
        else if (onlySubmitted) result = result.Where(o => o.Status == OrderStatus.Submitted).ToList();
        else if (onlyRejected) result = result.Where(o => o.Status == OrderStatus.Rejected).ToList();
        if (onlyNeedSurvey) result = result.Where(o => o.Status == OrderStatus.Confirmed).ToList();
        if (onlyPendingAdvance) result = result.Where(o => o.Status == OrderStatus.InProgress || o.Status == OrderStatus.PackingStarted || o.Status == OrderStatus.PackingCompleted).ToList();
        if (onlyActive) result = result.Where(o => o.Status != OrderStatus.Cancelled && o.Status != OrderStatus.Completed).ToList();

        // With urgency sorting, in-progress orders come first and ties sort ascending by the mode
        // field. Otherwise rejected orders come first and ties sort descending, so the default
        // CreatedAt puts the newest first. Statuses not listed share rank 7.
        var ordered = (sortByUrgency
            ? result.OrderBy(o => o.Status switch
            {
                OrderStatus.InProgress => 0,
                OrderStatus.Submitted => 1,
                OrderStatus.Confirmed => 2,
                OrderStatus.Pending => 3,
                OrderStatus.Resubmitted => 4,
                OrderStatus.Rejected => 5,
                OrderStatus.Completed => 6,
                _ => 7
            }).ThenBy(o => GetOrderFieldValue(o, mode))
            : result.OrderBy(o => o.Status switch
            {
                OrderStatus.Rejected => 0,
                OrderStatus.Pending => 1,
                OrderStatus.Resubmitted => 2,
                OrderStatus.Confirmed => 3,
                OrderStatus.InProgress => 4,
                OrderStatus.Submitted => 5,
                OrderStatus.Completed => 6,
                _ => 7
            }).ThenByDescending(o => GetOrderFieldValue(o, mode))
        ).ToList();

        // The total and the counts below cover every filtered order, not just the returned page.
        // Because of that, status filters also change the counts: with onlyPending set,
        // DispatchInProgressCount is 0.
        int totalCount = ordered.Count;
        if (pageSize < 1) pageSize = 20;
        if (pageNo < 1) pageNo = 1;
        // For example, pageNo 3 with pageSize 20 skips 40 orders and takes the next 20. An
        // out-of-range page gives an empty list but the full total.
        var items = ordered.Skip((pageNo - 1) * pageSize).Take(pageSize).ToList();

        return Task.FromResult(new OrderPageResult
        {
            Items = items,
            TotalCount = totalCount,
            DispatchPendingCount = ordered.Count(o => o.Status == OrderStatus.Pending),
            DispatchInProgressCount = ordered.Count(o => o.Status == OrderStatus.InProgress),
            DispatchSubmittedCount = ordered.Count(o => o.Status == OrderStatus.Submitted),
            DispatchRejectedCount = ordered.Count(o => o.Status == OrderStatus.Rejected),
            DispatchUnassignedCount = ordered.Count(o => o.Status == OrderStatus.Confirmed),
            DispatchPendingAdvanceCount = ordered.Count(o => o.Status == OrderStatus.InProgress || o.Status == OrderStatus.PackingStarted || o.Status == OrderStatus.PackingCompleted),
        });
    }

    public Task<OrderModel> CancelOrderAsync(string orderId, string cancelledBy)
    {
        // The result is null when no order matches. Cancelling an order that is already cancelled
        // changes nothing and writes no log.
        var order = orders.FirstOrDefault(o => o.OrderNo == orderId);
        if (order != null && order.Status != OrderStatus.Cancelled)
        {
            // RestoreOrderAsync reads this saved status to put the order back where it was.
            order.PreviousStatus = order.Status;
            order.Status = OrderStatus.Cancelled;
            // The list leaves it out and the recycle bin lists it.
            order.PrintStatus = "已作废";
            order.CancelledAt = DateTime.Now;
            order.UpdatedAt = DateTime.Now;
            if (order.Logs == null)
                order.Logs = new System.Collections.ObjectModel.ObservableCollection<OperationLogEntry>();
            var log = CreateLogEntry(
                BusinessModule.Order,
                orderId,
                order.CustomerName + " - " + order.ProductSummary,
                "订单",
                OrderStatus.Cancelled,
                LogLevel.Attention,
                string.IsNullOrWhiteSpace(cancelledBy) ? "订单已取消。" : "订单已取消，处理人：" + cancelledBy + "。",
                "状态",
                order.PreviousStatus ?? order.Status,
                "已取消",
                cancelledBy);
            order.Logs.Add(log);
            operationLog.Add(log);
        }
        // When no order matched, the task's result is null despite the non-null annotation.
        return Task.FromResult(order!);
    }

    public Task<OrderModel> RestoreOrderAsync(string orderId)
    {
        var order = orders.FirstOrDefault(o => o.OrderNo == orderId);
        if (order != null && order.Status == OrderStatus.Cancelled)
        {
            // If no previous status was saved, the order comes back as Pending.
            order.Status = string.IsNullOrEmpty(order.PreviousStatus) ? OrderStatus.Pending : order.PreviousStatus;
            // Clearing these undoes every field that cancelling set.
            order.PreviousStatus = null;
            order.PrintStatus = null;
            order.CancelledAt = null;
            order.UpdatedAt = DateTime.Now;
            if (order.Logs == null)
                order.Logs = new System.Collections.ObjectModel.ObservableCollection<OperationLogEntry>();
            var log = CreateLogEntry(
                BusinessModule.Order,
                orderId,
                order.CustomerName + " - " + order.ProductSummary,
                "订单",
                "order.restored",
                LogLevel.Attention,
                "订单已恢复为" + OrderStatus.ToDisplay(order.Status) + "。",
                "状态",
                "已取消",
                OrderStatus.ToDisplay(order.Status),
                null);
            order.Logs.Add(log);
            operationLog.Add(log);
        }
        return Task.FromResult(order!);
    }

    /// <summary>
    /// 判断某张订单是否为加急且尚未取消。
    /// </summary>
    private static bool IsUrgentOpen(OrderModel o)
        => o.Urgency == OrderUrgency.Urgent && o.Status != OrderStatus.Cancelled;

    /// <summary>
    /// 状态所需的人员尚未指定时返回对应的待分配标签，否则原样返回状态。
    /// </summary>
    private static string ResolveStatusLabel(string status, StaffMemberBrief primaryStaff, StaffMemberBrief secondaryStaff)
    {
        // The first check applies only to in-progress orders and looks at the secondary staff
        // member; the second applies only to confirmed orders and looks at the primary one. A
        // Confirmed order with a primary staff member keeps its own status.
        if (status == OrderStatus.InProgress && secondaryStaff == null)
            return "待指派";
        if (status == OrderStatus.Confirmed && primaryStaff == null)
            return "待派单";
        return status;
    }

    /// <summary>
    /// 按字段名从 OrderModel 取值，用于排序；未知字段按创建时间。
    /// </summary>
    private static object GetOrderFieldValue(OrderModel o, string field)
    {
        switch (field)
        {
            // Nulls become empty strings so the sort compares strings rather than nulls.
            case "OrderNo": return o.OrderNo ?? string.Empty;
            case "Status": return o.Status;
            case "CustomerName": return o.CustomerName ?? string.Empty;
            case "CustomerPhone": return o.CustomerPhone ?? string.Empty;
            case "OrderName": return o.OrderName ?? string.Empty;
            case "ProductSummary": return o.ProductSummary ?? string.Empty;
            case "TotalAmount": return o.TotalAmount;
            case "Balance": return o.Balance;
            case "CreatedAt": return o.CreatedAt;
            // An order that was never updated sorts by its creation time.
            case "UpdatedAt": return o.UpdatedAt ?? o.CreatedAt;
            // A missing deadline counts as the latest possible date, so those orders go last in an
            // ascending sort and first in a descending one.
            case "DeliveryDeadline": return o.DeliveryDeadline ?? DateTime.MaxValue;
            default: return o.CreatedAt;
        }
    }

    public Task<OrderModel> GetOrderDetailAsync(string orderId)
    {
        return Task.FromResult(orders.FirstOrDefault(o => o.OrderNo == orderId));
    }

    public Task<OrderModel> CreateOrderAsync(OrderModel order)
    {
        // Any order number the caller supplied is overwritten. D3 pads to at least three digits:
        // sequence 7 gives "ORD-007", and 1234 gives "ORD-1234".
        order.OrderNo = string.Format("ORD-{0:D3}", nextOrderSeq);
        order.CreatedAt = DateTime.Now;
        // The counter moves on only after its value is used, so each created order gets a
        // different number.
        nextOrderSeq++;
        if (string.IsNullOrEmpty(order.ThumbnailUrl))
            order.ThumbnailUrl = BuildThumbnailUrl(order);
        orders.Add(order);
        // The list shows only the orders of the signed-in member's group.
        orderGroups[order.OrderNo] = currentOrderGroup;
        // 订单创建时，如果客户不存在则自动创建
        RegisterCustomer(order.CustomerPhone, order.CustomerName);
        return Task.FromResult(order);
    }

    // 从订单项列表中获取第一张有效图片 URL
    private static string? BuildThumbnailUrl(OrderModel? order)
    {
        if (order == null) return null;
        var lines = order.Lines;
        if (lines == null) return null;
        // Lines are ordered by their attachment id, and the first non-empty image path is taken;
        // the result is null if no line has one.
        return lines.OrderBy(l => l.LinkedAttachmentId).Select(l => l.ImagePath).FirstOrDefault(p => !string.IsNullOrEmpty(p));
    }

    // 订单创建时自动确保客户存在
    private void RegisterCustomer(string phone, string name)
    {
        if (string.IsNullOrEmpty(phone)) return;

        // The duplicate check covers every phone of every customer, so a number already on any
        // customer adds nothing, even under a different name.
        var already = customers.Any(c => c.Phones.Any(p => p.Phone == phone));
        if (already) return;

        customers.Add(new Customer
        {
            CustomerId = NextCustomerId(),
            Name = name,
            CreatedAt = DateTime.Now,
            CreatedBy = "系统",
            Phones = new List<CustomerPhone>
            {
                CreatePhone(phone, "下单手机", true)
            }
        });
    }

    public Task<OrderModel> UpdateOrderLineAsync(string orderId, string lineId, object request)
    {
        var order = orders.FirstOrDefault(o => o.OrderNo == orderId);
        if (order?.Lines != null)
        {
            // Lines are found by LinkedAttachmentId, which the request below can also change, so
            // later calls must use the new id.
            var line = order.Lines.FirstOrDefault(l => l.LinkedAttachmentId == lineId);
            if (line != null)
            {
                // 将任意请求对象转为 JObject 以便按字段读取
                var json = Newtonsoft.Json.Linq.JObject.FromObject(request ?? new { });
                if (json["LinkedAttachmentId"] != null) line.LinkedAttachmentId = (string)json["LinkedAttachmentId"];
                if (json["ProductType"] != null) line.ProductType = (string)json["ProductType"];
                if (json["Quantity"] != null) line.Quantity = json["Quantity"].Value<int>();
                if (json["Remark"] != null) line.Remark = (string)json["Remark"];
                if (json["ImagePath"] != null) line.ImagePath = (string)json["ImagePath"];
                if (json["Material"] != null) line.Material = (string)json["Material"];
            }

            // The total is summed again from each line's Subtotal even when no line matched, and
            // is 0 for an empty list.
            order.TotalAmount = order.Lines?.Sum(l => l.Subtotal) ?? 0;
        }

        return Task.FromResult(order!);
    }

    public Task<OrderModel> DeleteOrderLineAsync(string orderId, string lineId)
    {
        var order = orders.FirstOrDefault(o => o.OrderNo == orderId);
        if (order?.Lines != null)
        {
            var line = order.Lines.FirstOrDefault(l => l.LinkedAttachmentId == lineId);
            // Only the first line with that id is removed.
            if (line != null)
                order.Lines.Remove(line);

            order.TotalAmount = order.Lines?.Sum(l => l.Subtotal) ?? 0;
        }

        return Task.FromResult(order!);
    }

    public Task<OrderModel> UpdateOrderAsync(OrderModel order)
    {
        // Orders are matched by OrderNo, so the incoming order must carry an existing number.
        var existing = orders.FirstOrDefault(o => o.OrderNo == order.OrderNo);

        if (existing != null)
        {
            var idx = orders.IndexOf(existing);
            if (string.IsNullOrEmpty(order.ThumbnailUrl))
                order.ThumbnailUrl = BuildThumbnailUrl(order);
            // The stored object is replaced as a whole at the same position, keeping its place in
            // the list. If no order matched, nothing is stored, but the caller still gets its
            // object back.
            orders[idx] = order;
        }

        return Task.FromResult(order);
    }

    public Task<bool> DeleteOrderAsync(string orderId)
    {
        // True if at least one order with that number was removed.
        return Task.FromResult(orders.RemoveAll(o => o.OrderNo == orderId) > 0);
    }

    public Task<List<CustomerInfo>> GetCustomersAsync(string keyword)
    {
        IEnumerable<Customer> filtered = customers;
        if (!string.IsNullOrEmpty(keyword))
        {
            // Matching is on the name or on any phone number or nickname, compared in lowercase.
            var kw = keyword.Trim().ToLower();
            filtered = filtered.Where(c =>
                (c.Name ?? "").ToLower().Contains(kw) ||
                c.Phones.Any(p => (p.Phone ?? "").ToLower().Contains(kw) || (p.Nickname ?? "").ToLower().Contains(kw))
            );
        }

        // Sorting runs on the built CustomerInfo, newest CreatedAt first.
        return Task.FromResult(filtered
            .Select(c => BuildCustomerInfo(c))
            .OrderByDescending(c => c.CreatedAt)
            .ToList());
    }

    public Task<CustomerInfo> GetCustomerDetailAsync(string customerId)
    {
        // The argument may be a customer id or any of the customer's phone numbers.
        var customer = customers.FirstOrDefault(c => c.CustomerId == customerId || c.Phones.Any(p => p.Phone == customerId));
        return Task.FromResult(customer == null ? null : BuildCustomerInfo(customer));
    }

    public Task<List<OrderModel>> GetCustomerOrdersByIdAsync(string customerId)
    {
        // If no customer has this id, the argument is treated as a phone number. It is then
        // matched exactly against the orders' CustomerPhone, and cancelled orders are kept. For a
        // known customer, cancelled orders are left out. Either way, the newest orders come first.
        var customer = customers.FirstOrDefault(c => c.CustomerId == customerId);
        return Task.FromResult(
            (customer == null
                ? QueryOrders().Where(o => o.CustomerPhone == customerId)
                : OrdersOf(customer).Where(o => o.Status != OrderStatus.Cancelled))
            .OrderByDescending(o => o.CreatedAt).ToList()
        );
    }
}
