using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

// 假数据：订单、协作人、常用模板与点卡流水
internal sealed partial class SelroNexService : ISelroNexService
{
    /// <summary>
    /// Order numbers run from ORD-001 to ORD-060. At 1000 or more, D3 gives four digits and the
    /// width changes.
    /// </summary>
    private const int SeedOrderCount = 60;

    // 播种 60 张订单（客户取自 seedPhoneKeys/givenNames，产品取自资料库），约一半带收款
    private void SeedOrders()
    {
        // All five statuses are equally likely, including Cancelled.
        string[] statuses = { OrderStatus.Pending, OrderStatus.Confirmed, OrderStatus.InProgress, OrderStatus.Completed, OrderStatus.Cancelled };
        // goods and materials must both be non-empty, or the index picks below throw.
        var goods = products.Where(p => p.Kind != "service").ToList();
        for (int i = 0; i < SeedOrderCount; i++)
        {
            // The same index always pairs a phone with a name. Names repeat when there are more
            // phone keys than names.
            int customerIndex = random.Next(seedPhoneKeys.Length);
            // Today minus 0 to 59 days, at a whole hour from 08:00 to 17:00.
            DateTime createdAt = DateTime.Today.AddDays(-random.Next(0, 60)).AddHours(8 + random.Next(0, 10));
            var lines = new ObservableCollection<OrderLineModel>();
            // 1 to 3 lines per order, with quantity 1 to 5.
            int lineCount = 1 + random.Next(3);
            for (int n = 0; n < lineCount; n++)
            {
                Product product = goods[random.Next(goods.Count)];
                Material material = materials[random.Next(materials.Count)];
                int quantity = 1 + random.Next(5);
                // From 50 to 1000 in steps of 50. For example, 150 at quantity 4 gives an Amount
                // of 600.
                decimal unitPrice = 50m * (1 + random.Next(20));
                // LineId combines order and line, for example "L007-2" for the second line of
                // order 7.
                lines.Add(new OrderLineModel
                {
                    LineId = "L" + (i + 1).ToString("000") + "-" + (n + 1),
                    SeqNo = n + 1,
                    ProductId = product.ProductId,
                    ProductName = product.Name,
                    ProductType = product.Name,
                    MaterialId = material.MaterialId,
                    MaterialName = material.Name,
                    Material = material.Name,
                    Width = product.DefaultWidth,
                    Height = product.DefaultHeight,
                    Unit = PickRandom(unitLabels),
                    Quantity = quantity,
                    UnitPrice = unitPrice,
                    Amount = unitPrice * quantity,
                    Status = OrderStatus.Pending
                });
            }
            var order = new OrderModel
            {
                OrderId = (i + 1).ToString(),
                OrderNo = string.Format("ORD-{0:D3}", i + 1),
                OrderName = lines[0].ProductName,
                CustomerName = givenNames[customerIndex % givenNames.Length],
                CustomerPhone = seedPhoneKeys[customerIndex],
                Status = statuses[random.Next(statuses.Length)],
                Urgency = random.Next(6) == 0 ? "urgent" : "normal",
                OrderMode = "formal",
                DeliveryType = "pickup",
                Lines = lines,
                TotalAmount = lines.Sum(l => l.Amount),
                CreatedAt = createdAt,
                UpdatedAt = createdAt,
                Logs = new ObservableCollection<OperationLogEntry>(),
                Attachments = new ObservableCollection<OrderAttachment>()
            };
            orders.Add(order);
            // 约一半订单收过款：全额或部分
            if (random.Next(2) == 0)
            {
                // Half of the orders get a payment. A third of those pay half the total, rounded
                // to cents, for example 1250 giving 625. The rest pay in full.
                decimal paid = random.Next(3) == 0 ? Math.Round(order.TotalAmount / 2m, 2) : order.TotalAmount;
                // Receipt numbers continue from the current nextPaymentSeq, for example R00001.
                // Each payment is allocated to exactly one order.
                payments.Add(new PaymentModel
                {
                    ReceiptNo = string.Format("R{0:D5}", nextPaymentSeq++),
                    CustomerName = order.CustomerName,
                    CustomerPhone = order.CustomerPhone,
                    PaidAt = createdAt.AddHours(2),
                    Method = PickRandom(tagLabels),
                    OperatorName = "Admin",
                    TotalAmount = paid,
                    Allocations = new List<PaymentAllocation>
                    {
                        new PaymentAllocation { OrderId = order.OrderId, OrderNo = order.OrderNo, Amount = paid, OrderNameSnapshot = order.OrderName }
                    }
                });
            }
        }
    }

    // 给订单挂上创建人 / 负责人 / 审核人（staffBriefs 轮换）
    private void SeedCollaboration()
    {
        for (int i = 0; i < orders.Count; i++)
        {
            OrderModel order = orders[i];
            // The creator rotates through staffKeys by index, and the assignee is random. Every
            // key must exist in staffBriefs.
            StaffMemberBrief creator = staffBriefs[staffKeys[i % staffKeys.Length]];
            StaffMemberBrief assignee = staffBriefs[staffKeys[random.Next(staffKeys.Length)]];
            order.Creator = creator;
            order.CreatorAccount = creator.Nickname;
            // Every fourth order is left unassigned.
            if (i % 4 != 3)
            {
                order.Assignee = assignee;
                order.AssignedTo = assignee.Nickname;
                order.MemberId = assignee.MemberId.ToString();
            }
            // Every order gets the same reviewer, the first key, even when it is unassigned.
            order.Reviewer = staffBriefs[staffKeys[0]];
        }
    }

    // 常用产品模板（开单时一键带出的产品 + 材料 + 尺寸组合）
    private void SeedInventory()
    {
        var goods = products.Where(p => p.Kind != "service").ToList();
        var templates = new List<ProductTemplate>();
        // At most three templates with two items each. Template t uses goods 2t and 2t+1 and
        // materials t and t+1, all wrapping. An empty materials list makes the modulo throw.
        for (int t = 0; t < 3 && t < goods.Count; t++)
        {
            var items = new List<ProductTemplateItem>();
            for (int n = 0; n < 2; n++)
            {
                Product product = goods[(t * 2 + n) % goods.Count];
                Material material = materials[(t + n) % materials.Count];
                items.Add(new ProductTemplateItem
                {
                    ProductId = product.ProductId,
                    ProductName = product.Name,
                    MaterialId = material.MaterialId,
                    MaterialName = material.Name,
                    Width = product.DefaultWidth,
                    Height = product.DefaultHeight
                });
            }
            // The name comes from goods[t], which need not be one of the template's own items.
            templates.Add(new ProductTemplate { Name = goods[t].Name, Items = items });
        }
        shopSettings.Templates = templates;
    }

    public Task SetCustomerTagsAsync(string customerId, List<string> tagIds)
    {
        // Unknown customers are ignored; the list is copied so later edits by the caller do not leak in.
        Customer customer = customers.FirstOrDefault(c => c.CustomerId == customerId);
        if (customer != null)
        {
            customer.TagIds = new List<string>(tagIds ?? new List<string>());
            // Tags follows customerTags order. Ids with no matching tag stay in TagIds but are
            // left out of Tags.
            customer.Tags = customerTags.Where(t => customer.TagIds.Contains(t.TagId)).ToList();
            customer.UpdatedAt = DateTime.Now;
        }
        return Task.FromResult<object>(null);
    }

    // 点卡流水：usage=true 为 AI 点数消耗，false 为充值/赠送记录；每名在职员工一条
    private Task<PointsUsagePage> BuildPointsUsagePage(bool usage)
    {
        // Starts at 47000 and walks the active members in list order. Usage subtracts 20 ×
        // MemberId and recharge adds 1000 × MemberId. For example, member 1 goes from 47000 to
        // 46980 on usage.
        int balance = 47000;
        var items = new List<PointsUsageEntry>();
        int flow = 1;
        foreach (StaffMember member in staffMembers.Where(s => s.IsActive))
        {
            int change = usage ? -(20 * member.MemberId) : 1000 * member.MemberId;
            // flow has already been incremented when CreatedAt is set, so the first entry is dated
            // two days ago.
            items.Add(new PointsUsageEntry
            {
                FlowNo = string.Format("P{0:D6}", flow++),
                ChangeAmount = change,
                Balance = balance,
                BalanceAfter = balance + change,
                OperatorName = member.Nickname,
                StaffNo = member.StaffNo,
                CreatedAt = DateTime.Today.AddDays(-flow)
            });
            // Carries the balance forward, so each entry's BalanceAfter equals the next entry's
            // Balance.
            balance += change;
        }
        return Task.FromResult(new PointsUsagePage { Items = items, Total = items.Count });
    }
}
