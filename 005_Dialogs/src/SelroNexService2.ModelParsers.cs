/*
 * Turns Newtonsoft JSON tokens into UI models for customers, payments, order payment lines,
 * stores, staff, tags, subscriptions and product templates. It also switches the active store and
 * raises a change notification. The parsers are static and take no instance state. Most of them
 * return null for a null token, read fields by name, and fall back to a default when a key is
 * missing. Money fields go through CentsToAmount, and dates go through ReadDateTime or
 * ReadNullableDateTime. SetCurrentStoreAsync writes several instance fields and then invokes
 * statusCallback, the delegate that the CurrentStoreChanged event adds handlers to and removes
 * them from.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Newtonsoft.Json.Linq;

internal sealed partial class SelroNexService2 : ISelroNexService
{
    private static CustomerInfo? ParseCustomerInfo(JToken? token)
    {
        // A null token gives a null customer, so callers must handle a missing object.
        if ((object?)token == null) return null;
        List<CustomerTag> tags = new List<CustomerTag>();
        // A missing "tags" key becomes an empty JArray, so Tags is an empty list rather than null.
        JToken? val = token[(object)"tags"] ?? new JArray();
        foreach (JToken item in val)
            tags.Add(new CustomerTag
            {
                TagId = (string?)item[(object)"tagId"],
                Name = (string?)item[(object)"name"],
                Color = (string?)item[(object)"color"],
                IsSpecial = ((bool?)item[(object)"isSpecial"]).GetValueOrDefault(),
                IsActive = ((bool?)item[(object)"isActive"]).GetValueOrDefault(defaultValue: true)
            });
        // The same "phone" token goes to both ReadPhoneNumber and ReadPhoneId. Missing counters
        // become 0, missing flags become false, and the two dates stay nullable. For example,
        // {"customerId":"c1"} gives TotalOrders 0, IsFavorite false and an empty Tags list.
        return new CustomerInfo
        {
            CustomerId = (string?)token[(object)"customerId"],
            Name = (string?)token[(object)"name"],
            MaskedPhone = ReadPhoneNumber(token[(object)"phone"]),
            PhoneId = ReadPhoneId(token[(object)"phone"]),
            Address = (string?)token[(object)"address"],
            Remark = (string?)token[(object)"remark"],
            IsFavorite = ((bool?)token[(object)"isFavorite"]).GetValueOrDefault(),
            Tags = tags,
            TotalOrders = (int)(token[(object)"totalOrders"] ?? ((JToken)0)),
            FormalOrderCount = (int)(token[(object)"totalOrders"] ?? ((JToken)0)),
            QuotationOrderCount = (int)(token[(object)"quotationOrderCount"] ?? ((JToken)0)),
            TotalBalance = CentsToAmount((long)(token[(object)"totalBalance"] ?? ((JToken)0))),
            LastOrderDate = ReadNullableDateTime(token, "lastOrderDate"),
            CreatedAt = ReadNullableDateTime(token, "createdAt")
        };
    }

    private static PaymentModel? ParsePaymentDetail(JToken? token)
    {
        if ((object?)token == null) return null;
        List<PaymentAllocation> list = new List<PaymentAllocation>();
        // A missing "allocations" key is replaced by an empty JArray, so the loop runs zero times
        // and Allocations is empty instead of null.
        JToken val = token[(object)"allocations"];
        if (val == null) val = new JArray();
        foreach (JToken item in val)
            list.Add(new PaymentAllocation
            {
                OrderNo = (string?)item[(object)"orderNo"],
                Amount = CentsToAmount((long)(item[(object)"amount"] ?? ((JToken)0))),
                OrderNameSnapshot = (string?)item[(object)"orderNameSnapshot"]
            });
        // PaidAt is read with ReadDateTime, while VoidedAt uses the nullable reader. The operator
        // name is resolved by ReadOperatorName from two candidate keys, "operatorName" and
        // "operatorNickname".
        return new PaymentModel
        {
            ReceiptNo = (string?)token[(object)"receiptNo"],
            CustomerId = (string?)token[(object)"customerId"],
            CustomerName = (string?)token[(object)"customerName"],
            CustomerPhone = ReadPhoneNumber(token[(object)"customerPhone"]),
            PaidAt = ReadDateTime(token, "paidAt"),
            Method = (string?)token[(object)"method"],
            TotalAmount = CentsToAmount((long)(token[(object)"totalAmount"] ?? ((JToken)0))),
            OperatorName = ReadOperatorName(token, "operatorName", "operatorNickname"),
            OperatorMember = ParseStaffMember(token[(object)"operatorName"]),
            VoucherPath = (string?)token[(object)"voucherPath"],
            Note = (string?)token[(object)"note"],
            IsVoided = ((bool?)token[(object)"isVoided"]).GetValueOrDefault(),
            VoidedAt = ReadNullableDateTime(token, "voidedAt"),
            VoidReason = (string?)token[(object)"voidReason"],
            Allocations = list
        };
    }

    /// <summary>
    /// Parses one payment line as seen from an order. Each allocation row records, through
    /// isCurrentOrder, whether it belongs to the order being viewed.
    /// </summary>
    private static OrderPaymentLine? ParseOrderPaymentLine(JToken? token)
    {
        if ((object?)token == null) return null;
        List<AllocationRow> list = new List<AllocationRow>();
        JToken val = token[(object)"allocations"];
        if (val == null) val = new JArray();
        foreach (JToken item in val)
            list.Add(new AllocationRow
            {
                OrderNo = (string?)item[(object)"orderNo"],
                Amount = CentsToAmount((long)(item[(object)"amount"] ?? ((JToken)0))),
                IsCurrent = ((bool?)item[(object)"isCurrentOrder"]).GetValueOrDefault()
            });
        // OrderCount defaults to 1 rather than 0 when "orderCount" is absent, so a line with no
        // count reads as covering a single order. Amount and ReceiptTotal are separate fields, and
        // both default to 0 before going through CentsToAmount.
        return new OrderPaymentLine
        {
            ReceiptNo = (string?)token[(object)"receiptNo"],
            PaidAt = ReadDateTime(token, "paidAt"),
            Method = (string?)token[(object)"method"],
            OperatorName = ReadOperatorName(token, "operatorName", "operatorNickname"),
            Note = (string?)token[(object)"note"],
            VoucherPath = (string?)token[(object)"voucherPath"],
            IsVoided = ((bool?)token[(object)"isVoided"]).GetValueOrDefault(),
            Amount = CentsToAmount((long)(token[(object)"amount"] ?? ((JToken)0))),
            ReceiptTotal = CentsToAmount((long)(token[(object)"receiptTotal"] ?? ((JToken)0))),
            OrderCount = (int)(token[(object)"orderCount"] ?? ((JToken)1)),
            Allocations = list
        };
    }

    /// <summary>
    /// Builds the same PaymentModel as ParsePaymentDetail, but leaves VoidedAt and VoidReason
    /// unset. It fills only the fields a summary row carries.
    /// </summary>
    private static PaymentModel? ParsePaymentSummary(JToken? token)
    {
        if ((object?)token == null) return null;
        List<PaymentAllocation> list = new List<PaymentAllocation>();
        JToken val = token[(object)"allocations"];
        if (val == null) val = new JArray();
        foreach (JToken item in val)
            list.Add(new PaymentAllocation
            {
                OrderNo = (string?)item[(object)"orderNo"],
                Amount = CentsToAmount((long)(item[(object)"amount"] ?? ((JToken)0))),
                OrderNameSnapshot = (string?)item[(object)"orderNameSnapshot"]
            });
        return new PaymentModel
        {
            ReceiptNo = (string?)token[(object)"receiptNo"],
            CustomerId = (string?)token[(object)"customerId"],
            CustomerName = (string?)token[(object)"customerName"],
            CustomerPhone = ReadPhoneNumber(token[(object)"customerPhone"]),
            PaidAt = ReadDateTime(token, "paidAt"),
            Method = (string?)token[(object)"method"],
            TotalAmount = CentsToAmount((long)(token[(object)"totalAmount"] ?? ((JToken)0))),
            OperatorName = ReadOperatorName(token, "operatorName", "operatorNickname"),
            OperatorMember = ParseStaffMember(token[(object)"operatorName"]),
            VoucherPath = (string?)token[(object)"voucherPath"],
            Note = (string?)token[(object)"note"],
            IsVoided = ((bool?)token[(object)"isVoided"]).GetValueOrDefault(),
            Allocations = list
        };
    }

    private static StoreInfo? ParseStoreInfo(JToken? token)
    {
        if ((object?)token == null) return null;
        // Role is read from the nested "member" object. The ?. operator yields null when "member"
        // is absent instead of throwing. AvatarUrl is built by BuildImageUrl from the whole token,
        // not from a single key.
        return new StoreInfo
        {
            StoreId = (string?)token[(object)"storeId"],
            StoreName = (string?)token[(object)"storeName"],
            StoreCode = (string?)token[(object)"storeCode"],
            AvatarUrl = BuildImageUrl(token),
            Role = (string?)token[(object)"member"]?[(object)"name"],
            StaffCount = (int)(token[(object)"staffCount"] ?? ((JToken)0)),
            OrderCount = (int)(token[(object)"orderCount"] ?? ((JToken)0)),
            JoinedAt = ReadDateTime(token, "joinedAt"),
            MonthRevenue = CentsToAmount((long)(token[(object)"monthRevenue"] ?? ((JToken)0))),
            MonthPaid = CentsToAmount((long)(token[(object)"monthPaid"] ?? ((JToken)0))),
            IsOwnedByMe = ((bool?)token[(object)"isOwnedByMe"]).GetValueOrDefault()
        };
    }

    // -----------------------------------------------------------------
    // Store activation
    // -----------------------------------------------------------------

    public Task SetCurrentStoreAsync(string? storeId)
    {
        // All store-scoped state is updated before the callback runs, so handlers see the new
        // store id. Http.CurrentStoreId is kept in step with cachedToken.
        this.cachedToken = storeId;
        Http.CurrentStoreId = storeId;
        // The shop code is looked up only for a non-empty id. An empty, null or unknown id sets
        // cachedShopCode to null.
        this.cachedShopCode = (!string.IsNullOrEmpty(storeId) && this.storeNames.TryGetValue(storeId, out var dst)) ? dst : null;
        // sessionReady and cachedCustomerId are reset on every switch, so values from the previous
        // store are never carried over.
        this.sessionReady = false;
        this.cachedCustomerId = null;
        // The ?. operator skips the call when no handler is attached, for example after the last
        // one is removed.
        this.statusCallback?.Invoke(storeId);
        // The work is synchronous, and an already completed task is returned.
        return Task.FromResult<object?>(null);
    }

    public event Action<string?>? CurrentStoreChanged
    {
        // Adds a handler without a lock. The loop combines the handler with the delegate it last
        // read and swaps the result in only if the field still holds that delegate. If another
        // thread changed the field in between, CompareExchange returns the newer value and the
        // loop retries with it.
        add
        {
            Action<string> expected;
            Action<string> current = this.statusCallback;
            do
            {
                expected = current;
                Action<string> combined = (Action<string>)Delegate.Combine(expected, value);
                current = Interlocked.CompareExchange(ref this.statusCallback, combined, expected);
            }
            while (!ReferenceEquals(current, expected));
        }
        // Mirrors add. If Delegate.Remove takes away the last handler it returns null, leaving
        // statusCallback null. Removing a handler that was never added leaves the list unchanged.
        remove
        {
            Action<string> expected;
            Action<string> current = this.statusCallback;
            do
            {
                expected = current;
                Action<string> reduced = (Action<string>)Delegate.Remove(expected, value);
                current = Interlocked.CompareExchange(ref this.statusCallback, reduced, expected);
            }
            while (!ReferenceEquals(current, expected));
        }
    }

    private static StaffMember? ParseStaffMember2(JToken? token)
    {
        if ((object?)token == null) return null;
        // MemberId defaults to 0 and IsActive defaults to true when their keys are missing. Role
        // and RoleCode both come from the nested "member" object and are null if it is absent.
        return new StaffMember
        {
            MemberId = (int)(token[(object)ResourceStrings.fqv(-1226178042)] ?? ((JToken)0)),
            StaffNo = (string?)token[(object)ResourceStrings.fqv(-1226171756)],
            Nickname = (string?)token[(object)ResourceStrings.fqv(-1226177770)],
            Role = (string?)token[(object)"member"]?[(object)"name"],
            RoleCode = (string?)token[(object)"member"]?[(object)ResourceStrings.fqv(-1226164381)],
            IsOwner = ((bool?)token[(object)ResourceStrings.fqv(-1226152466)]).GetValueOrDefault(),
            IsActive = ((bool?)token[(object)"isActive"]).GetValueOrDefault(defaultValue: true),
            JoinedAt = ReadDateTime(token, "joinedAt"),
            LastActive = ReadDateTime(token, ResourceStrings.fqv(-1226152449))
        };
    }

    private static CustomerTag? ParseCustomerTag(JToken? token)
    {
        if ((object?)token == null) return null;
        // Unlike the inline tag parsing in ParseCustomerInfo, this parser also reads SortOrder and
        // Remark. SortOrder defaults to 0.
        return new CustomerTag
        {
            TagId = (string?)token[(object)"tagId"],
            Name = (string?)token[(object)"name"],
            Color = (string?)token[(object)"color"],
            SortOrder = (int)(token[(object)ResourceStrings.fqv(-1226176891)] ?? ((JToken)0)),
            IsActive = ((bool?)token[(object)"isActive"]).GetValueOrDefault(defaultValue: true),
            IsSpecial = ((bool?)token[(object)"isSpecial"]).GetValueOrDefault(),
            Remark = (string?)token[(object)ResourceStrings.fqv(-1226176843)]
        };
    }

    // -----------------------------------------------------------------
    // Subscription
    // -----------------------------------------------------------------

    private static Subscription ParseSubscription(JToken token)
    {
        // The token must be non-null, because it is indexed directly without a check. Missing plan
        // fields fall back to the same free plan code, plan name and expired status that
        // CreateDefaultSubscription uses.
        return new Subscription
        {
            PlanCode = (string?)token[(object)"planCode"] ?? "free",
            PlanName = (string?)token[(object)"planName"] ?? "免费版",
            Status = (string?)token[(object)"status"] ?? "expired",
            ExpiresAt = ReadNullableDateTime(token, "expiresAt"),
            Entitlements = ParseEntitlements(token[(object)"entitlements"])
        };
    }

    private static Subscription CreateDefaultSubscription()
    {
        // MaxStaff is 1 here. OrderFlowGranularity uses the same resource lookup that
        // ParseEntitlements uses as its fallback, so a parsed token with no granularity key
        // matches this default.
        return new Subscription
        {
            PlanCode = "free",
            PlanName = "免费版",
            Status = "expired",
            Entitlements = new Entitlements
            {
                OrderFlowGranularity = ResourceStrings.fqv(-1226152600),
                MaxStaff = 1
            }
        };
    }

    private static string GetLogLevelLabel(LogLevel level)
    {
        // Only Attention and Critical produce a label. Every other level returns an empty string.
        if (level == LogLevel.Attention) return ResourceStrings.fqv(-1226153783);
        if (level == LogLevel.Critical) return ResourceStrings.fqv(-1226153768);
        return string.Empty;
    }

    private static Entitlements ParseEntitlements(JToken? token)
    {
        // A null token yields a plain new Entitlements(), not the MaxStaff of 1 that
        // CreateDefaultSubscription sets.
        if ((object?)token == null) return new Entitlements();
        // Missing boolean features become false and missing numeric limits become 0. MaxStaff is
        // the exception: it falls back to 1, so a store with no staff limit given still allows one
        // staff member.
        return new Entitlements
        {
            OrderFlowGranularity = (string?)token[(object)ResourceStrings.fqv(-1226152293)] ?? ResourceStrings.fqv(-1226152600),
            PermissionManagement = ((bool?)token[(object)ResourceStrings.fqv(-1226152320)]).GetValueOrDefault(),
            StaffAssignEnabled = ((bool?)token[(object)ResourceStrings.fqv(-1226152283)]).GetValueOrDefault(),
            MaxStaff = (int)(token[(object)ResourceStrings.fqv(-1226152244)] ?? ((JToken)1)),
            PerformanceReport = ((bool?)token[(object)ResourceStrings.fqv(-1226152195)]).GetValueOrDefault(),
            MultiStore = ((bool?)token[(object)ResourceStrings.fqv(-1226152219)]).GetValueOrDefault(),
            MaxMonthlyOrders = (int)(token[(object)ResourceStrings.fqv(-1226152428)] ?? ((JToken)0)),
            CloudStorageGB = (int)(token[(object)ResourceStrings.fqv(-1226152387)] ?? ((JToken)0)),
            AiPointsMonthly = (int)(token[(object)ResourceStrings.fqv(-1226173232)] ?? ((JToken)0)),
            WatermarkFree = ((bool?)token[(object)ResourceStrings.fqv(-1226152408)]).GetValueOrDefault(),
            MobileAccess = ((bool?)token[(object)ResourceStrings.fqv(-1226152364)]).GetValueOrDefault()
        };
    }

    private static List<ProductTemplate> ParseProductTemplates(JToken? token)
    {
        List<ProductTemplate> templates = new List<ProductTemplate>();
        // A null token, or a token that is not a JArray (the as-cast gives null and an empty
        // JArray is used), results in an empty list.
        if ((object?)token == null) return templates;
        JArray? array = token as JArray;
        foreach (JToken entry in array ?? new JArray())
        {
            List<ProductTemplateItem> items = new List<ProductTemplateItem>();
            JToken val = entry[(object)ResourceStrings.fqv(-1226151710)];
            // An entry without an items key gets an empty Items list. Width and Height stay null
            // when absent, because they are read as nullable doubles.
            if (val == null) val = new JArray();
            foreach (JToken item in val)
                items.Add(new ProductTemplateItem
                {
                    ProductId = (string?)item[(object)ResourceStrings.fqv(-1226176966)],
                    ProductName = (string?)item[(object)ResourceStrings.fqv(-1226151767)],
                    MaterialId = (string?)item[(object)ResourceStrings.fqv(-1226176816)],
                    MaterialName = (string?)item[(object)ResourceStrings.fqv(-1226151721)],
                    Width = (double?)item[(object)ResourceStrings.fqv(-1226151740)],
                    Height = (double?)item[(object)ResourceStrings.fqv(-1226151688)]
                });
            // Each array entry produces exactly one template, in source order, even when it has no
            // items.
            templates.Add(new ProductTemplate
            {
                Name = (string?)entry[(object)"name"],
                Items = items
            });
        }
        return templates;
    }
}
