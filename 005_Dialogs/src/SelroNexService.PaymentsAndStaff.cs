/*
 * Keeps receipts in memory, each split into allocations against orders, and rebuilds each affected
 * order's payment records, paid amount and settle time from those allocations. Voiding a receipt
 * or editing its note or voucher changes the receipt and then runs the rebuild for every order it
 * touches. The same rebuild feeds the reconciliation query and the daily stats, so both read what
 * it last wrote. The same shared state also holds the payment-method catalog, the staff list and
 * the shop settings, and every method finishes synchronously and returns an already-completed
 * task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

internal sealed partial class SelroNexService : ISelroNexService
{
    public Task<PaymentModel> VoidPaymentAsync(string receiptNo, string reason)
    {
        // Takes the first receipt with this number; an unknown number leaves everything unchanged
        // and returns null.
        var payment = payments.FirstOrDefault(p => p.ReceiptNo == receiptNo);
        // A second void of the same receipt changes nothing and writes no further logs, but still
        // returns the receipt.
        if (payment != null && !payment.IsVoided)
        {
            // The void fields are set before the rebuild below because each rebuilt record copies
            // VoidedAt and VoidReason from the receipt.
            payment.IsVoided = true;
            payment.VoidedAt = DateTime.Now;
            payment.VoidReason = reason;

            // 更新关联工单状态及日志
            foreach (var allocation in payment.Allocations ?? new List<PaymentAllocation>())
            {
                // One log is written per allocation, so a receipt with two allocations to one
                // order rebuilds that order twice and logs twice; allocations to unknown orders
                // are skipped without a log.
                var order = orders.FirstOrDefault(o => o.OrderNo == allocation.OrderNo);
                if (order == null) continue;

                RecalculateOrderPayments(order);

                var log = CreateLogEntry(
                    "OP-BILL",
                    receiptNo,
                    $"{receiptNo} 公账单作废: 涉及总额 ￥{payment.TotalAmount}, 客户:{order.CustomerName}",
                    "财务", "王会计", LogLevel.Attention,
                    $"作废金额: ¥{allocation.Amount}, 作废单号: {receiptNo}",
                    "工单财务面板", "Web 管理端", "核销回退",
                    reason
                );
                // If the order has no log collection, the entry goes only to the shared operation
                // log.
                order.Logs?.Add(log);
                operationLog.Add(log);
            }
        }
        return Task.FromResult(payment);
    }

    public Task<bool> UpdateReceiptMetaAsync(string receiptNo, string note, string voucherPath)
    {
        // The rebuild is needed because order records copy the receipt's note into Remark; the
        // result is false only when no receipt has this number.
        var payment = payments.FirstOrDefault(p => p.ReceiptNo == receiptNo);
        if (payment != null)
        {
            payment.Note = note;
            payment.VoucherPath = voucherPath;
            foreach (var allocation in payment.Allocations ?? new List<PaymentAllocation>())
            {
                var order = orders.FirstOrDefault(o => o.OrderNo == allocation.OrderNo);
                if (order != null) RecalculateOrderPayments(order);
            }
        }
        return Task.FromResult(payment != null);
    }

    public Task<List<OrderPaymentLine>> GetOrderPaymentsAsync(string orderId)
    {
        // Voided receipts are listed too, flagged by IsVoided, and sorted by PaidAt. Allocations
        // is non-null in the Select because the filter drops receipts without one. A 500 receipt
        // split 300 and 200 across orders A and B gives A a line with TotalAmount 500 and Amount
        // 300. The operator shows as "StaffId（Name）" when a member is attached, otherwise as the
        // stored name.
        var lines = payments
            .Where(p => (p.Allocations ?? new List<PaymentAllocation>()).Any(a => a.OrderNo == orderId))
            .OrderBy(p => p.PaidAt)
            .Select(p => new OrderPaymentLine
            {
                ReceiptNo = p.ReceiptNo,
                PaidAt = p.PaidAt,
                Method = p.Method,
                Operator = p.OperatorMember != null
                    ? $"{p.OperatorMember.StaffId}（{p.OperatorMember.Name}）"
                    : p.OperatorName,
                TotalAmount = p.TotalAmount,
                // The order detail's payment grid shows what the receipt gave this order.
                Amount = p.Allocations.Where(a => a.OrderNo == orderId).Sum(a => a.Amount),
                Status = p.PaymentStatus,
                IsVoided = p.IsVoided,
                Note = p.Note ?? ""
            })
            .ToList();
        return Task.FromResult(lines);
    }

    /// <summary>
    /// 生成凭证号（CK-YYYYMMDD-NNNN）
    /// </summary>
    private string GenerateReceiptNo(DateTime date)
    {
        // A default date falls back to today. The counter is shared across all dates and never
        // reset here; it is read and then incremented. A value of 7 gives suffix 0007, and values
        // past 9999 give five digits because D4 only pads.
        var d = date == default ? DateTime.Today : date;
        return $"CK-{d:yyyyMMdd}-{nextPaymentSeq++:D4}";
    }

    /// <summary>
    /// 按收款分配重算工单的收款记录、已付金额与结清时间。
    /// </summary>
    private void RecalculateOrderPayments(OrderModel order)
    {
        // 累计 Payments
        var records = payments
            .SelectMany(p => p.Allocations ?? new List<PaymentAllocation>(), (p, a) => new { p, a })
            .Where(x => x.a.OrderNo == order.OrderNo)
            .OrderBy(x => x.p.PaidAt)
            .Select(x => new PaymentRecordModel
            {
                ReceiptNo = x.p.ReceiptNo,
                Method = x.p.Method,
                Amount = x.a.Amount,
                Remark = x.p.Note,
                PaidAt = x.p.PaidAt,
                VoidedAt = x.p.VoidedAt,
                VoidReason = x.p.VoidReason,
                OperatorName = x.p.OperatorName
            })
            .ToList();

        // A new collection instance is assigned, so anything still holding the old one no longer
        // sees the order's records. The records include voided receipts in PaidAt order.
        order.Payments = new System.Collections.ObjectModel.ObservableCollection<PaymentRecordModel>(records);
        // Only active records count toward the paid amount, so a voided receipt lowers it on the
        // next rebuild.
        order.PaidAmount = records.Where(r => r.IsActive).Sum(r => r.Amount);
        // 全额结清时记录 SettledAt；作废后余额回升则清除
        if (order.Balance == 0)
        {
            // Once set, the settle time is kept while the balance stays zero. Otherwise it becomes
            // the latest active PaidAt; with no active records the nullable Max is null and the
            // current time is used.
            if (order.SettledAt == null)
            {
                order.SettledAt = records.Where(r => r.IsActive).Max(r => (DateTime?)r.PaidAt) ?? DateTime.Now;
            }
        }
        else
        {
            // Any nonzero balance clears it, including a negative one.
            order.SettledAt = null;
        }
    }

    private void RecalculateAllOrders()
    {
        foreach (var o in orders)
            RecalculateOrderPayments(o);
    }

    private void MergeDuplicatePayments()
    {
        // Null phones form a group of their own. Both lists are materialized before the loop, so
        // removing from payments does not disturb them. Only the first two groups with several
        // receipts are handled, and at most three receipts from each: receipts of 100, 200, 300
        // and 50 on one phone become one 600 receipt that keeps the first number and the latest
        // PaidAt, while the 50 stays separate. No order rebuild happens here.
        var groups = payments
            .GroupBy(p => p.CustomerPhone)
            .Where(g => g.Count() > 1)
            .Take(2)
            .ToList();
        foreach (var group in groups)
        {
            var items = group.Take(3).ToList();
            if (items.Count >= 2)
            {
                var merged = new PaymentModel
                {
                    ReceiptNo = items[0].ReceiptNo,
                    CustomerPhone = group.Key,
                    CustomerName = items[0].CustomerName,
                    PaidAt = items.Max(p => p.PaidAt),
                    Method = items[0].Method,
                    OperatorName = items[0].OperatorName,
                    OperatorMember = items[0].OperatorMember,
                    Note = "合并收款",
                    TotalAmount = items.Sum(p => p.TotalAmount),
                    Allocations = items.SelectMany(p => p.Allocations ?? new List<PaymentAllocation>()).ToList()
                };
                foreach (var item in items)
                    payments.Remove(item);
                payments.Add(merged);
            }
        }
    }

    public Task<List<OrderModel>> GetReconciliationAsync(string keyword, DateTime? dateFrom, DateTime? dateTo, string status, string paymentType = null)
    {
        // Only orders with a positive paid amount appear, so results depend on the last rebuild.
        // The keyword is a substring match on number, name or phone.
        IEnumerable<OrderModel> query = orders.Where(o => o.PaidAmount > 0).AsEnumerable();
        if (!string.IsNullOrEmpty(keyword))
        {
            query = query.Where(o => (o.OrderNo?.Contains(keyword) == true)
                                     || (o.CustomerName?.Contains(keyword) == true)
                                     || (o.CustomerPhone?.Contains(keyword) == true));
        }
        // The start bound compares full date and time, while the end bound compares dates only, so
        // everything on the end day is included.
        if (dateFrom.HasValue) query = query.Where(o => (o.PaidAt ?? o.OrderDate) >= dateFrom.Value);
        if (dateTo.HasValue) query = query.Where(o => (o.PaidAt ?? o.OrderDate).Date <= dateTo.Value.Date);
        // Any other status value applies no balance filter. The page's completion filter sends
        // 进行中/已完成, matched by the status's name.
        if (status == "未付尾款") query = query.Where(o => o.Balance > 0);
        else if (status == "已结清") query = query.Where(o => o.Balance == 0);
        else if (status == "进行中") query = query.Where(o => OrderStatus.ToDisplay(o.Status) != "已完成");
        else if (status == "已完成") query = query.Where(o => OrderStatus.ToDisplay(o.Status) == "已完成");
        // "全部" means no method filter.
        if (!string.IsNullOrEmpty(paymentType) && paymentType != "全部")
            query = query.Where(o => payments.Any(p => p.Method == paymentType
                && (p.Allocations ?? new List<PaymentAllocation>()).Any(a => a.OrderNo == o.OrderNo)));
        // The method filter matches any receipt allocated to the order, voided ones included.
        // Results come newest first by paid time, or by order date when unpaid.
        return Task.FromResult(query.OrderByDescending(o => o.PaidAt ?? o.OrderDate).ToList());
    }

    public Task<List<PaymentModel>> GetPaymentsAsync(DateTime? dateFrom, DateTime? dateTo, string method, string customer, bool includeVoided = false)
    {
        // Voided receipts are left out unless asked for; the date bounds work as in the
        // reconciliation query, and the customer text matches phone or name.
        var query = (includeVoided ? payments.AsEnumerable() : payments.Where(p => !p.IsVoided));
        if (dateFrom.HasValue) query = query.Where(p => p.PaidAt >= dateFrom.Value);
        if (dateTo.HasValue) query = query.Where(p => p.PaidAt.Date <= dateTo.Value.Date);
        // "全部" means no method filter.
        if (!string.IsNullOrEmpty(method) && method != "全部") query = query.Where(p => p.Method == method);
        if (!string.IsNullOrEmpty(customer)) query = query.Where(p => p.CustomerPhone?.Contains(customer) == true || p.CustomerName?.Contains(customer) == true);
        return Task.FromResult(query.OrderByDescending(p => p.PaidAt).ToList());
    }

    /// <summary>
    /// 默认4种收款方式
    /// </summary>
    private void SeedPaymentMethods()
    {
        // Entries are added without an id check, so this expects an empty list.
        paymentMethods.Add(new PaymentMethod { MethodId = "mp-wechat", Name = "微信扫码", Color = "#07C160", SortOrder = 1, IsActive = true });
        paymentMethods.Add(new PaymentMethod { MethodId = "mp-alipay", Name = "支付宝", Color = "#1677FF", SortOrder = 2, IsActive = true });
        paymentMethods.Add(new PaymentMethod { MethodId = "mp-supplier", Name = "服务商转账", Color = "#9333EA", SortOrder = 3, IsActive = true });
        paymentMethods.Add(new PaymentMethod { MethodId = "mp-card", Name = "银行卡", Color = "#0B3C5D", SortOrder = 4, IsActive = true });
    }

    public Task<List<PaymentMethod>> GetPaymentMethodsAsync(bool includeInactive)
    {
        var query = includeInactive ? paymentMethods.AsEnumerable() : paymentMethods.Where(m => m.IsActive);
        // OrderBy is stable, so methods with equal SortOrder keep their list order.
        return Task.FromResult(query.OrderBy(m => m.SortOrder).ToList());
    }

    public Task UpsertPaymentMethodAsync(PaymentMethod method)
    {
        // A null method is ignored; an empty id gets "mp-" plus a new GUID.
        if (method == null) return Task.FromResult<object>(null);
        if (string.IsNullOrEmpty(method.MethodId))
            method.MethodId = $"mp-{Guid.NewGuid()}";
        var existing = paymentMethods.FirstOrDefault(m => m.MethodId == method.MethodId);
        if (existing != null)
        {
            // Replacement swaps in the caller's object at the same list position rather than
            // merging fields.
            var idx = paymentMethods.IndexOf(existing);
            paymentMethods[idx] = method;
        }
        else
        {
            paymentMethods.Add(method);
        }
        return Task.FromResult<object>(null);
    }

    public Task SetPaymentMethodActiveAsync(string methodId, bool active)
    {
        // An unknown id is ignored.
        var existing = paymentMethods.FirstOrDefault(m => m.MethodId == methodId);
        if (existing != null)
            existing.IsActive = active;
        return Task.FromResult<object>(null);
    }

    public Task SortPaymentMethodsAsync(List<(string id, int sortOrder)> orders)
    {
        // The parameter shadows the orders field. Unknown ids are skipped, repeated ids keep the
        // last value, and other methods' orders are not renumbered.
        foreach (var (methodId, order) in orders)
        {
            var m = paymentMethods.FirstOrDefault(x => x.MethodId == methodId);
            if (m != null) m.SortOrder = order;
        }
        return Task.FromResult<object>(null);
    }

    /// <summary>
    /// 获取当前登录用户对应的详细信息
    /// </summary>
    public Task<StaffMember> GetCurrentUserAsync()
    {
        // 模拟通过账号查找成员信息
        if (StaffIndexByNo.TryGetValue(currentUserId, out int mappedStaffId))
        {
            // The current account is mapped to a staff id; a miss falls through to the first
            // member, and an empty staff list throws ArgumentOutOfRangeException.
            var staff = staffMembers.FirstOrDefault(s => s.StaffId == mappedStaffId);
            if (staff != null) return Task.FromResult(staff);
        }
        // 兜底返回第一人
        return Task.FromResult(staffMembers[0]);
    }

    // ===== 员工管理（增删改查） =====

    public Task<List<StaffMember>> GetStaffAsync()
    {
        // The list is a new copy, but the members in it are the stored objects.
        return Task.FromResult(staffMembers.ToList());
    }

    public Task<StaffMember> GetStaffDetailAsync(int staffId)
    {
        // Null when no member has this id.
        var detail = staffMembers.FirstOrDefault(s => s.StaffId == staffId);
        return Task.FromResult(detail);
    }

    public Task AddStaffAsync(StaffMember member)
    {
        // Both timestamps are overwritten with now; the StaffId is stored as given with no
        // uniqueness check.
        member.JoinedAt = DateTime.Now;
        member.LastActive = DateTime.Now;
        staffMembers.Add(member);
        return Task.FromResult<object>(null);
    }

    public Task UpdateStaffAsync(StaffMember member)
    {
        // The whole member is replaced by StaffId; an unknown id is ignored.
        var existing = staffMembers.FirstOrDefault(s => s.StaffId == member.StaffId);
        if (existing != null)
        {
            var idx = staffMembers.IndexOf(existing);
            staffMembers[idx] = member;
        }
        return Task.FromResult<object>(null);
    }

    // ===== 店铺设置 =====

    public Task<ShopSettings> GetSettingsAsync()
    {
        // Returns the stored instance, so a caller's changes to it show up directly.
        return Task.FromResult(shopSettings);
    }
    /// <summary>
    /// Saving swaps the stored reference for the caller's object.
    /// </summary>
    public Task SaveSettingsAsync(ShopSettings settings)
    {
        // 模拟保存配置到“数据库”
        shopSettings = settings;
        return Task.FromResult<object>(null);
    }

    /// <summary>
    /// The third value is the sum of positive balances over all orders, not limited to a month.
    /// </summary>
    public Task<(int todayOrders, decimal todayReceivable, decimal monthCash)> GetTodayStatsAsync()
    {
        var today = DateTime.Today;
        var allOrders = QueryOrders().ToList();
        // Today's count includes only active orders created today; income comes from the orders'
        // rebuilt payment records paid today and still active, not from the receipt list.
        var todayOrders = allOrders.Count(o => o.CreatedAt.Date == today && o.IsActive);
        var income = allOrders
            .Where(o => o.Payments != null)
            .SelectMany(o => o.Payments)
            .Where(r => r.PaidAt.Date == today && r.IsActive)
            .Sum(r => r.Amount);
        var pending = allOrders.Where(o => o.Balance > 0).Sum(o => o.Balance);
        return Task.FromResult((todayOrders, income, pending));
    }
}
