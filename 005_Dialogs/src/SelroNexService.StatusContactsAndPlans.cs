/*
 * Handles in-memory shop-service requests: order status changes with log entries, invoice flags
 * and attachments; customer tags, phones and addresses; staff activation and removal; and
 * invitations, reports, plans and points. Each mutating method finds its target by id in
 * collections shared across the partial class (orders, customers, customerTags, staffMembers),
 * changes that object in place, and returns an already-completed Task, so callers see the change
 * through the same object references. When a lookup finds nothing, the method returns null or does
 * nothing instead of throwing. Invitations, plan lists, upgrade results and points are built from
 * fixed values on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

/// <summary>
/// Muster-Implementierung des Shop-Dienstes. Aendert nur den lokalen
/// Mock-Zustand im Speicher.
/// </summary>
internal sealed partial class SelroNexService : ISelroNexService
{
    // ------------------------------------------------------------------
    // Auftraege (Status, Rechnung, Anhaenge)
    // ------------------------------------------------------------------
    public Task<OrderModel> AdvanceOrderStatusAsync(string orderId, string newStatus)
    {
        // Orders are matched by OrderNo; an unknown id yields null, which is returned unchanged.
        var order = orders.FirstOrDefault(o => o.OrderNo == orderId);
        // Cancelled orders keep their status and get no log entry, yet the order object is still
        // returned, so a non-null result alone doesn't show that the change was applied.
        if (order != null && order.Status != OrderStatus.Cancelled)
        {
            // PreviousStatus has to be captured before Status is overwritten, because the log
            // entry below reads it as the "from" value of the transition.
            order.PreviousStatus = order.Status;
            order.Status = newStatus;
            order.UpdatedAt = DateTime.Now;
            // The null-coalescing keeps the first completion time, so advancing to Completed a
            // second time leaves CompletedAt where it was.
            if (newStatus == OrderStatus.Completed)
                order.CompletedAt = order.CompletedAt ?? DateTime.Now;

            // Logs is accessed with ?. so an order without a log collection simply gets no entry;
            // none is created here.
            order.Logs?.Add(CreateLogEntry("operation", orderId, order.CustomerName + " · " + order.ProductSummary,
                "老板", "状态推进", LogLevel.Routine,
                "推进到「" + OrderStatus.ToDisplay(newStatus),
                "order_status", OrderStatus.ToDisplay(order.PreviousStatus),
                OrderStatus.ToDisplay(newStatus), null));
        }
        return Task.FromResult(order);
    }

    /// <summary>
    /// Same lookup and cancelled-order guard as the normal advance, but the entry is logged at
    /// Attention level and carries the reason; a null reason shows fallback text in the message
    /// while the raw null is still passed as the last argument.
    /// </summary>
    public Task<OrderModel> OverrideOrderStatusAsync(string orderId, string newStatus, string reason)
    {
        var order = orders.FirstOrDefault(o => o.OrderNo == orderId);
        if (order != null && order.Status != OrderStatus.Cancelled)
        {
            order.PreviousStatus = order.Status;
            order.Status = newStatus;
            // Like the advance path, CompletedAt is only set when still empty, so an earlier
            // completion time survives an override.
            if (newStatus == OrderStatus.Completed && order.CompletedAt == null)
                order.CompletedAt = DateTime.Now;

            order.Logs?.Add(CreateLogEntry("operation", orderId, order.CustomerName + " · " + order.ProductSummary,
                "老板", "Context override", LogLevel.Attention,
                "手动设为「" + OrderStatus.ToDisplay(newStatus) + "」，原因：" + (reason ?? "无"),
                "order_status", OrderStatus.ToDisplay(order.PreviousStatus),
                OrderStatus.ToDisplay(newStatus), reason));
        }
        return Task.FromResult(order);
    }

    public Task<OrderModel> SetOrderInvoiceAsync(string orderId, bool invoiced)
    {
        var order = orders.FirstOrDefault(o => o.OrderNo == orderId);
        // Only an actual change of the flag is applied, so setting the same value again keeps the
        // original InvoicedAt; clearing the flag also clears InvoicedAt to null.
        if (order != null && order.Invoiced != invoiced)
        {
            order.Invoiced = invoiced;
            order.InvoicedAt = invoiced ? (DateTime?)DateTime.Now : null;
        }
        return Task.FromResult(order);
    }

    public Task<OrderAttachment> AttachOrderFileAsync(string orderId, string localPath,
        string kind, string fileName, string remark = null)
    {
        var order = orders.FirstOrDefault(o => o.OrderNo == orderId);
        // An unknown order gives a null attachment rather than an exception.
        if (order == null) return Task.FromResult<OrderAttachment>(null);

        // The id is a new Guid in "N" format (32 hex digits) cut to its first 16 characters;
        // FileSize stays 0 because the file at localPath is never read, and FileName falls back to
        // localPath when null.
        var att = new OrderAttachment
        {
            AttachmentId = Guid.NewGuid().ToString("N").Substring(0, 16),
            FileName = fileName ?? localPath,
            FilePath = localPath,
            FileSize = 0,
            Kind = kind,
            AddedAt = DateTime.Now,
            AddedBy = MockStore.OwnerMember.Nickname,
            AddedByMemberName = MockStore.OwnerMember.Nickname,
        };
        // The collection is created on first use so an order without attachments can still take
        // one; an ObservableCollection lets bound views see the added item.
        if (order.Attachments == null)
            order.Attachments = new System.Collections.ObjectModel.ObservableCollection<OrderAttachment>();
        order.Attachments.Add(att);
        return Task.FromResult(att);
    }

    public Task DeleteOrderAttachmentAsync(string orderId, string attachmentId)
    {
        var order = orders.FirstOrDefault(o => o.OrderNo == orderId);
        if (order?.Attachments != null)
        {
            // Only the first matching attachment is removed; an unknown attachment or order id is
            // silently ignored.
            var att = order.Attachments.FirstOrDefault(a => a.AttachmentId == attachmentId);
            if (att != null) order.Attachments.Remove(att);
        }
        return Task.FromResult<object>(null);
    }

    // ------------------------------------------------------------------
    // Kunden-Tags
    // ------------------------------------------------------------------
    public Task SetCustomerTagActiveAsync(string tagId, bool isActive)
    {
        // An unknown tag id is ignored; the task completes either way.
        var tag = customerTags.FirstOrDefault(t => t.TagId == tagId);
        if (tag != null) tag.IsActive = isActive;
        return Task.FromResult<object>(null);
    }

    public Task SortCustomerTagsAsync(List<(string id, int sortOrder)> items)
    {
        // Each (id, sortOrder) pair is applied on its own; ids that match no tag are skipped, and
        // the values are not renumbered, so gaps or duplicate sort orders stay exactly as
        // supplied.
        foreach (var (tagId, sortOrder) in items)
        {
            var tag = customerTags.FirstOrDefault(t => t.TagId == tagId);
            if (tag != null) tag.SortOrder = sortOrder;
        }
        return Task.FromResult<object>(null);
    }

    // ------------------------------------------------------------------
    // Kundentelefone
    // ------------------------------------------------------------------
    public Task<CustomerPhone> AddCustomerPhoneAsync(string customerId, string number,
        string label, bool isPrimary)
    {
        var cust = customers.FirstOrDefault(c => c.CustomerId == customerId);
        if (cust == null) return Task.FromResult<CustomerPhone>(null);
        // At most one phone is primary: all existing phones are demoted before a new primary is
        // added; with isPrimary false the new phone is not primary even if it is the customer's
        // first.
        if (isPrimary) cust.Phones.ForEach(p => p.IsPrimary = false);
        var phone = CreatePhone(number, label, isPrimary);
        // The shared counter is pre-incremented, so each new phone gets a value one above the last
        // issued id.
        phone.PhoneId = ++phoneIdCounter;
        cust.Phones.Add(phone);
        cust.UpdatedAt = DateTime.Now;
        return Task.FromResult(phone);
    }

    public Task<CustomerPhone> UpdateCustomerPhoneAsync(string customerId,
        string phoneId, string number, string label, bool isPrimary)
    {
        var cust = customers.FirstOrDefault(c => c.CustomerId == customerId);
        // phoneId arrives as text and is tried first against the numeric PhoneId, then against the
        // phone number itself; for example "5" matches the phone with PhoneId 5 before any phone
        // whose Number is "5".
        var phone = cust?.Phones?.FirstOrDefault(p => p.PhoneId.ToString() == phoneId)
                 ?? cust?.Phones?.FirstOrDefault(p => p.Number == phoneId);
        if (phone == null) return Task.FromResult<CustomerPhone>(null);
        phone.Number = number;
        phone.Label = label;
        // Passing isPrimary false does not demote the phone; its current primary flag is kept.
        if (isPrimary)
        {
            cust.Phones.ForEach(p => p.IsPrimary = false);
            phone.IsPrimary = true;
        }
        cust.UpdatedAt = DateTime.Now;
        return Task.FromResult(phone);
    }

    public Task DeleteCustomerPhoneAsync(string customerId, string phoneId)
    {
        var cust = customers.FirstOrDefault(c => c.CustomerId == customerId);
        // A customer's only phone is not deleted: with one phone left, the guard is false and
        // nothing changes.
        if (cust != null && cust.Phones.Count > 1)
        {
            var phone = cust.Phones.FirstOrDefault(p => p.PhoneId.ToString() == phoneId)
                     ?? cust.Phones.FirstOrDefault(p => p.Number == phoneId);
            if (phone != null)
            {
                cust.Phones.Remove(phone);
                // If the removed phone was primary, the first remaining phone takes over the
                // primary flag so one primary is kept.
                if (phone.IsPrimary && cust.Phones.Count > 0)
                    cust.Phones[0].IsPrimary = true;
            }
            // UpdatedAt is refreshed whenever the customer has more than one phone, even if no
            // phone matched.
            cust.UpdatedAt = DateTime.Now;
        }
        return Task.FromResult<object>(null);
    }

    public Task<string> RevealPhoneAsync(string customerId, int phoneId)
    {
        var cust = customers.FirstOrDefault(c => c.CustomerId == customerId);
        // Unlike update and delete, the phone is matched by exact integer PhoneId only; a missing
        // customer or phone gives null.
        var phone = cust?.Phones?.FirstOrDefault(p => p.PhoneId == phoneId);
        return Task.FromResult(phone?.Number);
    }

    public Task<string> RevealOrderPhoneAsync(string orderId)
    {
        var order = orders.FirstOrDefault(o => o.OrderNo == orderId);
        var phone = order?.ContactPhone;
        // The order's own contact phone wins; only when it is null or empty is the linked
        // customer's primary phone used, and the result is null if neither exists.
        if (string.IsNullOrEmpty(phone))
        {
            if (!string.IsNullOrEmpty(order?.CustomerId))
            {
                var cust = customers.FirstOrDefault(c => c.CustomerId == order.CustomerId);
                phone = cust?.Phones?.FirstOrDefault(p => p.IsPrimary)?.Number;
            }
        }
        return Task.FromResult(phone);
    }

    // ------------------------------------------------------------------
    // Kundenadressen
    // ------------------------------------------------------------------
    public Task<CustomerAddress> AddCustomerAddressAsync(string customerId,
        string label, string detail, bool isPrimary)
    {
        var cust = customers.FirstOrDefault(c => c.CustomerId == customerId);
        if (cust == null) return Task.FromResult<CustomerAddress>(null);
        // Same single-primary rule as for phones: other addresses are demoted before a primary one
        // is added.
        if (isPrimary) cust.Addresses.ForEach(x => x.IsPrimary = false);
        var a = new CustomerAddress { Label = label, Detail = detail, IsPrimary = isPrimary };
        cust.Addresses.Add(a);
        cust.UpdatedAt = DateTime.Now;
        return Task.FromResult(a);
    }

    public Task<CustomerAddress> UpdateCustomerAddressAsync(string customerId,
        string addressId, string label, string detail, bool isPrimary)
    {
        var cust = customers.FirstOrDefault(c => c.CustomerId == customerId);
        // The address id is the position in the list as text: "1" selects the second address;
        // non-numeric text becomes -1, and ElementAtOrDefault returns null for any index out of
        // range.
        var a = cust?.Addresses?.ElementAtOrDefault(int.TryParse(addressId, out var x) ? x : -1);
        if (a == null) return Task.FromResult<CustomerAddress>(null);
        a.Label = label;
        a.Detail = detail;
        // Demotion runs only when the address is becoming primary; an address that already is
        // primary is left as is, and isPrimary false never demotes.
        if (isPrimary && !a.IsPrimary)
        {
            cust.Addresses.ForEach(o => o.IsPrimary = false);
            a.IsPrimary = true;
        }
        cust.UpdatedAt = DateTime.Now;
        return Task.FromResult(a);
    }

    public Task DeleteCustomerAddressAsync(string customerId, string addressId)
    {
        var cust = customers.FirstOrDefault(c => c.CustomerId == customerId);
        if (cust != null)
        {
            // Same index-as-id rule as update, so after a delete the later addresses shift down
            // and their ids change by one.
            var a = cust.Addresses.ElementAtOrDefault(int.TryParse(addressId, out var x) ? x : -1);
            if (a != null)
            {
                cust.Addresses.Remove(a);
                // A removed primary hands its flag to the new first address, if any remain.
                if (a.IsPrimary && cust.Addresses.Count > 0)
                    cust.Addresses[0].IsPrimary = true;
            }
            // UpdatedAt is refreshed for a known customer even when the index matched nothing.
            cust.UpdatedAt = DateTime.Now;
        }
        return Task.FromResult<object>(null);
    }

    // ------------------------------------------------------------------
    // Mitarbeiter
    // ------------------------------------------------------------------
    public Task DeactivateStaffAsync(int memberId)
    {
        var staff = staffMembers.FirstOrDefault(s => s.MemberId == memberId);
        // The owner cannot be deactivated; other unknown ids are ignored.
        if (staff != null && !staff.IsOwner) staff.IsActive = false;
        return Task.FromResult<object>(null);
    }

    public Task ReactivateStaffAsync(int memberId)
    {
        var staff = staffMembers.FirstOrDefault(s => s.MemberId == memberId);
        // Reactivation has no owner check and works for any existing member.
        if (staff != null) staff.IsActive = true;
        return Task.FromResult<object>(null);
    }

    public Task RemoveStaffAsync(int memberId)
    {
        var staff = staffMembers.FirstOrDefault(s => s.MemberId == memberId);
        // The owner is also protected from removal; removing takes the member out of staffMembers
        // entirely, unlike deactivation.
        if (staff != null && !staff.IsOwner) staffMembers.Remove(staff);
        return Task.FromResult<object>(null);
    }

    // ------------------------------------------------------------------
    // Einladungen
    // ------------------------------------------------------------------
    public Task<StaffInvitationPage> GetStaffInvitationsAsync()
    {
        // Eine gesendete und eine empfangene Einladung; die gesendete
        // haengt an currentUserId.
        return Task.FromResult(new StaffInvitationPage
        {
            Sent = { new StaffInvitation
            {
                // The sent invitation uses currentUserId as its store id, while the received one
                // uses a fixed store id; both times are relative to now, for example expiring 5
                // days ahead and created 2 days ago.
                InvitationId = 1, StoreId = currentUserId, StoreName = "茶什么时候好",
                InviterMember = new StaffMemberBrief { MemberId = 1, Nickname = "老板" },
                InviteeUid = "100000002", InviteeName = "新人",
                RoleCode = "staff", RoleName = "普通员工",
                Status = "pending", ExpiresAt = DateTime.Now.AddDays(5), CreatedAt = DateTime.Now.AddDays(-2),
            } },
            Received = { new StaffInvitation
            {
                InvitationId = 2, StoreId = "a1b2c3d4", StoreName = "周末奶茶店",
                InviterMember = new StaffMemberBrief { MemberId = 10, Nickname = "周店主" },
                InviteeUid = "100000001", InviteeName = "老板",
                RoleCode = "staff", RoleName = "普通员工",
                Status = "pending", ExpiresAt = DateTime.Now.AddDays(3), CreatedAt = DateTime.Now.AddDays(-1),
            } },
        });
    }

    /// <summary>
    /// invitationId is not looked up; declining returns null, accepting returns a new member with
    /// fixed values that is not added to staffMembers here.
    /// </summary>
    public Task<StaffMember> RespondToInvitationAsync(int invitationId, bool accept)
    {
        // Bei Ablehnung kein Mitglied, sonst das neu aufgenommene Mitglied.
        if (!accept) return Task.FromResult<StaffMember>(null);
        return Task.FromResult(new StaffMember
        {
            MemberId = 4, StaffNo = "1026001", Nickname = "新人", Role = "普通员工",
            RoleCode = "staff", JoinedAt = DateTime.Now, LastActive = DateTime.Now,
            IsActive = true,
        });
    }

    // ------------------------------------------------------------------
    // Kennzahlen
    // ------------------------------------------------------------------
    public Task<PerformanceReport> GetPerformanceReportAsync(string month)
        => Task.FromResult(new PerformanceReport
        {
            Month = month,
            Items = staffMembers.Where(s => s.IsActive)
                .Select(BuildPerformanceItem).ToList(),
        });

    /// <summary>
    /// Like the performance report, only active staff are included, so deactivated members drop
    /// out; month is echoed back as given.
    /// </summary>
    public Task<AiUsageReport> GetAiUsageReportAsync(string month)
        => Task.FromResult(new AiUsageReport
        {
            Month = month,
            Items = staffMembers.Where(s => s.IsActive)
                .Select(BuildAiUsageItem)
                .ToList(),
        });

    // ------------------------------------------------------------------
    // Plan / KI-Punkte
    // ------------------------------------------------------------------
    public Task<Subscription> GetSubscriptionStatusAsync() => GetSubscriptionAsync();

    /// <summary>
    /// The order id is a prefix, the local time formatted to the second, and a suffix;
    /// DeductionCents is fixed at 0.
    /// </summary>
    public Task<SubscriptionUpgradeResult> UpgradeSubscriptionAsync(string newPlanCode)
        => Task.FromResult(new SubscriptionUpgradeResult
        {
            OrderId = "PAY" + DateTime.Now.ToString("yyyyMMddHHmmss") + "x",
            PayUrl = "https://cash.bbllw.com/pay/mock",
            DeductionCents = 0,
        });

    /// <summary>
    /// Built like the upgrade result with its own prefix; DeductionCents is left at its default.
    /// </summary>
    public Task<SubscriptionUpgradeResult> RenewSubscriptionAsync()
        => Task.FromResult(new SubscriptionUpgradeResult
        {
            OrderId = "REN" + DateTime.Now.ToString("yyyyMMddHHmmss") + "x",
            PayUrl = "https://cash.bbllw.com/pay/mock",
        });

    /// <summary>
    /// Prices are yearly in fen, so 12900 is 129.00 yuan; only the free plan is marked current, the
    /// others upgradable, and MaxStaff grows 1, 2, 5, 15.
    /// </summary>
    public Task<PlanListResult> GetSubscriptionPlansAsync()
        => Task.FromResult(new PlanListResult
        {
            CurrentPlan = MockStore.Plan.Free,
            Plans =
            {
                new PlanInfo { PlanCode = MockStore.Plan.Free, PlanName = "免费版", PriceYearlyFen = 0, AiPointsMonthly = 0,
                    Entitlements = new Entitlements { OrderFlowGranularity = MockStore.OrderFlow.Coarse, MaxStaff = 1 }, IsCurrent = true },
                new PlanInfo { PlanCode = MockStore.Plan.Pro, PlanName = "专业版", PriceYearlyFen = 12900, AiPointsMonthly = 1000,
                    Entitlements = new Entitlements { OrderFlowGranularity = MockStore.OrderFlow.Coarse, MaxStaff = 2 }, Upgradable = true },
                new PlanInfo { PlanCode = MockStore.Plan.Team, PlanName = "团队版", PriceYearlyFen = 26900, AiPointsMonthly = 2200,
                    Entitlements = new Entitlements { OrderFlowGranularity = MockStore.OrderFlow.Detailed, MaxStaff = 5 }, Upgradable = true },
                new PlanInfo { PlanCode = MockStore.Plan.Business, PlanName = "企业版", PriceYearlyFen = 49900, AiPointsMonthly = 4000,
                    Entitlements = new Entitlements { OrderFlowGranularity = MockStore.OrderFlow.Detailed, MaxStaff = 15 }, Upgradable = true },
            },
        });

    /// <summary>
    /// TotalPoints is the sum of the other two: 45000 + 2000 = 47000.
    /// </summary>
    public Task<StorePoints> GetStorePointsAsync()
        => Task.FromResult(new StorePoints { PermPoints = 45000, TempPoints = 2000, TotalPoints = 47000 });

    /// <summary>
    /// Completes immediately; no points balance is changed.
    /// </summary>
    public Task RechargePointsAsync(string kind, long points, string packageCode, string reason)
        => Task.FromResult<object>(null);

    /// <summary>
    /// Every call returns the page from BuildPointsUsagePage with true.
    /// </summary>
    public Task<PointsUsagePage> GetPointsUsageAsync(int? page, DateTime? beginTime, DateTime? endTime, int size, int chargeSource)
        => BuildPointsUsagePage(true);
}
