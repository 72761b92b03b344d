using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.BrareRia
{
    /// <summary>The store module's rules: the demo service's order and receipt flows, how a payment is
    /// spread over orders, the permission checks and the reading of customer records.</summary>
    public class SelroNexTests
    {
        [Fact]
        public async Task Demo_order_is_created_cancelled_once_and_restored_to_its_status()
        {
            var demo = new SelroNexService();
            OrderModel order = await demo.CreateOrderAsync(new OrderModel { OrderId = "T-1", CustomerName = "测试", CustomerPhone = "13800000001", Status = OrderStatus.Confirmed });

            Assert.StartsWith("ORD-", order.OrderNo);
            Assert.Same(order, await demo.GetOrderDetailAsync("T-1"));
            await demo.CancelOrderAsync("T-1", "店员");
            await demo.CancelOrderAsync("T-1", "店员");
            Assert.Equal(OrderStatus.Cancelled, order.Status);
            await demo.RestoreOrderAsync("T-1");
            Assert.Equal(OrderStatus.Confirmed, order.Status);
            Assert.Null(order.CancelledAt);
        }

        [Fact]
        public async Task Demo_receipt_must_match_its_allocations_and_voiding_takes_the_payment_back()
        {
            var demo = new SelroNexService();
            OrderModel a = await demo.CreateOrderAsync(new OrderModel { OrderId = "T-A", CustomerPhone = "13900000001", TotalAmount = 300m });
            OrderModel b = await demo.CreateOrderAsync(new OrderModel { OrderId = "T-B", CustomerPhone = "13900000001", TotalAmount = 200m });
            List<PaymentAllocation> Split() => new List<PaymentAllocation>
            {
                new PaymentAllocation { OrderNo = a.OrderNo, OrderId = a.OrderId, Amount = 300m },
                new PaymentAllocation { OrderNo = b.OrderNo, OrderId = b.OrderId, Amount = 200m }
            };

            Assert.Null(await demo.RecordReceiptAsync(new PaymentModel { TotalAmount = 400m, Allocations = Split() }));
            PaymentModel receipt = await demo.RecordReceiptAsync(new PaymentModel { TotalAmount = 500m, Method = "CASH", Allocations = Split() });
            Assert.Equal(300m, a.PaidAmount);
            Assert.Equal(200m, b.PaidAmount);

            await demo.VoidPaymentAsync(receipt.ReceiptNo, "错账");
            Assert.Equal(0m, a.PaidAmount);
            Assert.True(receipt.IsVoided);
        }

        private sealed class Line : IAllocationLine
        {
            public decimal Balance { get; set; }
            public DateTime CreatedAt { get; set; }
            public bool IsSourceOrder { get; set; }
            public bool CanToggle { get; set; } = true;
            public bool IsSelected { get; set; }
            public decimal AllocatedAmount { get; set; }
        }

        [Theory]
        [InlineData(300, 100, 200, false, false)]
        [InlineData(80, 80, 0, false, false)]
        [InlineData(400, 100, 250, true, true)]
        public void A_payment_is_spread_over_the_oldest_orders_first(double amount, double oldest, double newer, bool newerSelected, bool shortfall)
        {
            var lines = new List<Line>
            {
                new Line { Balance = 250m, CreatedAt = new DateTime(2024, 2, 1) },
                new Line { Balance = 100m, CreatedAt = new DateTime(2024, 1, 1) }
            };
            var tracker = new AllocationTracker<Line>(lines);

            tracker.SetManualAmount((decimal)amount);

            Assert.Equal((decimal)oldest, lines[1].AllocatedAmount);
            Assert.Equal((decimal)newer, lines[0].AllocatedAmount);
            Assert.Equal(newerSelected || newer > 0, lines[0].IsSelected);
            Assert.Equal(shortfall, tracker.IsOverAllocated());
        }

        [Theory]
        [InlineData("owner", "active", SelroNexPermission.SubmissionFinancialView, true)]
        [InlineData("sales_contract", "active", SelroNexPermission.SubmissionCreate, true)]
        [InlineData("sales_contract", "active", SelroNexPermission.SubmissionFinancialView, false)]
        [InlineData("owner", "expired", SelroNexPermission.SubmissionCreate, false)]
        public void Permissions_follow_the_role_while_the_subscription_is_active(string role, string status, string permission, bool allowed)
        {
            var service = new SelroNexPermissionService(
                new StaffMember { MemberId = 7, RoleCode = role, IsOwner = role == "owner" },
                new Subscription { Status = status });

            Assert.Equal(allowed, service.Can(permission));
            service.Reset();
            Assert.False(service.Can(permission));
        }

        [Fact]
        public void Customer_record_reads_cents_as_yuan_the_primary_phone_and_the_creator_as_favourite()
        {
            JObject record = JObject.Parse(@"{ customerId: 'C9', name: '张三', createdBy: 'U1', totalBalance: 12345,
                phones: [ { phoneId: 1, phone: '13800000001' }, { phoneId: 2, phone: '13800000002', isPrimary: true } ] }");

            CustomerInfo info = CustomerMapping.ToCustomerInfo(record, 3, "U1");

            Assert.Equal("C9", info.CustomerId);
            Assert.Equal(123.45m, info.TotalBalance);
            Assert.Equal(2, info.PhoneId);
            Assert.True(info.IsFavorite);
        }
    }
}
