/*
 * Tests for the store module in two classes. SelroNexTests drives a fresh in-memory demo service,
 * either directly or through the page view models, and checks the pure helpers: payment spreading,
 * area pricing, price-book lookup, permissions and customer-record mapping. SelroNexClientTests
 * starts a local HTTP listener for each test and points the shared client, and for some calls an
 * environment variable, at it. It records the URL and method of each request and answers with the
 * reply delegate that the test sets before its first call. The client class shares the session
 * tests' collection because both change process-wide settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BrareRia.SelroNex.ViewModels;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using LordaFen.Bridge;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.BrareRia
{
    /// <summary>The store module's rules: the demo service's order and receipt flows, how a payment is
    /// spread over orders, the permission checks and the reading of customer records.</summary>
    public class SelroNexTests
    {
        /// <summary>
        /// Uses the demo's seeded order number and a newly created order, whose number the service
        /// assigns. Same proves that the detail lookup hands back the stored instance, so the later
        /// status checks on order see what cancel and restore did to it.
        /// </summary>
        [Fact]
        public async Task Demo_order_is_found_by_its_number_cancelled_once_and_restored_to_its_status()
        {
            var demo = new SelroNexService();
            OrderModel order = await demo.CreateOrderAsync(new OrderModel { CustomerName = "测试", CustomerPhone = "13800000001", Status = OrderStatus.Confirmed });

            Assert.Equal("ORD-001", (await demo.GetOrderDetailAsync("ORD-001"))?.OrderNo);
            Assert.Same(order, await demo.GetOrderDetailAsync(order.OrderNo));
            await demo.CancelOrderAsync(order.OrderNo, "店员");
            // The duplicate cancel must not throw and must leave the order Cancelled.
            await demo.CancelOrderAsync(order.OrderNo, "店员");
            Assert.Equal(OrderStatus.Cancelled, order.Status);
            // Restore goes back to the status the order had before cancelling (Confirmed here) and
            // clears the cancellation time.
            await demo.RestoreOrderAsync(order.OrderNo);
            Assert.Equal(OrderStatus.Confirmed, order.Status);
            Assert.Null(order.CancelledAt);
        }

        /// <summary>
        /// A receipt is recorded only when its total equals the sum of its allocations. Voiding it
        /// takes every allocated amount back off its order.
        /// </summary>
        [Fact]
        public async Task Demo_receipt_must_match_its_allocations_and_voiding_takes_the_payment_back()
        {
            var demo = new SelroNexService();
            OrderModel a = await demo.CreateOrderAsync(new OrderModel { CustomerPhone = "13900000001", TotalAmount = 300m });
            OrderModel b = await demo.CreateOrderAsync(new OrderModel { CustomerPhone = "13900000001", TotalAmount = 200m });
            // A local function, so each receipt gets its own fresh allocation list of 300 + 200 =
            // 500.
            List<PaymentAllocation> Split() => new List<PaymentAllocation>
            {
                new PaymentAllocation { OrderNo = a.OrderNo, Amount = 300m },
                new PaymentAllocation { OrderNo = b.OrderNo, Amount = 200m }
            };

            // 400 against allocations of 500 is refused with null rather than an exception. The
            // asserts below expect only the second receipt's amounts on the orders.
            Assert.Null(await demo.RecordReceiptAsync(new PaymentModel { TotalAmount = 400m, Allocations = Split() }));
            PaymentModel receipt = await demo.RecordReceiptAsync(new PaymentModel { TotalAmount = 500m, Method = "CASH", Allocations = Split() });
            Assert.Equal(300m, a.PaidAmount);
            Assert.Equal(200m, b.PaidAmount);

            // Voiding returns order a from 300 paid to 0 and flags the receipt object itself.
            await demo.VoidPaymentAsync(receipt.ReceiptNo, "错账");
            Assert.Equal(0m, a.PaidAmount);
            Assert.True(receipt.IsVoided);
        }

        /// <summary>
        /// Reads page 1 of 100 with every filter null, so the tests assume that the whole demo seed
        /// fits on one page.
        /// </summary>
        private static async Task<List<OrderModel>> DemoOrders(SelroNexService demo)
            => (await demo.GetOrdersAsync(null, null, null, null, null, false, 1, 100)).Items;

        /// <summary>
        /// The stage calls must run in this order: submit moves Pending to UnderReview, an
        /// approving review moves it to Pass, assign puts member 2 on the Installing stage, and
        /// skip-to-complete closes the last stage. The chosen order needs a reviewer on its active
        /// stage.
        /// </summary>
        [Fact]
        public async Task Demo_orders_in_production_have_stages_that_the_order_detail_submits_reviews_assigns_and_completes()
        {
            var demo = new SelroNexService();
            List<OrderModel> orders = await DemoOrders(demo);
            // Every InProgress order must have an active stage. The ?. in the search below would
            // otherwise skip it silently.
            Assert.All(orders.Where(o => o.Status == OrderStatus.InProgress), o => Assert.NotNull(o.ActiveStage));
            OrderModel order = orders.First(o => o.ActiveStage?.Status == Constant.StagePending && o.ActiveStage.Reviewer != null);

            // The order detail's calls, with its order number.
            Assert.Same(order, await demo.SubmitStageAsync(order.OrderNo, null));
            Assert.Equal(Constant.StageStatusUnderReview, order.ActiveStage.Status);
            await demo.ReviewStageAsync(order.OrderNo, true, string.Empty);
            Assert.Equal(Constant.StagePass, order.ActiveStage.Status);
            // Only the member id 2 and the stage code are checked. The nulls and false flags are
            // passed as the order detail passes them.
            await demo.AssignStageAsync(order.OrderNo, 2, null, null, Constant.StageInstalling, false, false);
            Assert.Equal(2, order.Stages.Single(s => s.StageCode == Constant.StageInstalling).Assignee.MemberId);
            // 直接完成 closes the Finish stage as completed, and the order reads 已完成.
            OrderModel done = await demo.SkipToCompleteAsync(order.OrderNo);
            // The last stage is the Finish stage, and the status display reads completed.
            Assert.Equal(Constant.StageStatusCompleted, done.Stages.Last().Status);
            Assert.Equal("已完成", done.StatusDisplay);
        }

        /// <summary>
        /// The amount owed is total minus paid. For example, 1000 with 400 paid owes 600, and a
        /// receipt of exactly that settles the order.
        /// </summary>
        [Fact]
        public async Task Demo_order_owes_its_amount_less_its_payments_until_a_receipt_settles_it()
        {
            var demo = new SelroNexService();
            OrderModel order = (await DemoOrders(demo)).First(o => o.PaidAmount > 0 && o.PaidAmount < o.TotalAmount);
            decimal rest = order.TotalAmount - order.PaidAmount;

            // The payment dialog lists the customer's unpaid orders.
            Assert.Contains(order, await demo.GetUnpaidOrdersAsync(order.CustomerId));
            // Allocations is already a list on the model, so the collection initializer adds to it
            // rather than replacing it.
            await demo.RecordReceiptAsync(new PaymentModel { TotalAmount = rest, Method = "CASH", Allocations = { new PaymentAllocation { OrderNo = order.OrderNo, Amount = rest } } });
            Assert.DoesNotContain(order, await demo.GetUnpaidOrdersAsync(order.CustomerId));
            // Settling both removes the order from the unpaid list and stamps SettledAt.
            Assert.NotNull(order.SettledAt);
        }

        /// <summary>
        /// The dashboard and today's figures must agree with each other and with the channel
        /// totals.
        /// </summary>
        [Fact]
        public async Task Demo_dashboard_and_todays_figures_are_computed_from_the_orders_and_their_payments()
        {
            var demo = new SelroNexService();
            DashboardStats stats = await demo.GetDashboardAsync();
            var today = await demo.GetTodayStatsAsync();

            // The demo seed has to hold today's and this month's activity. Otherwise the
            // equalities below would pass trivially on zeros.
            Assert.True(stats.TodayOrders > 0 && stats.TodayPayment > 0 && stats.MonthRevenue > 0 && stats.MonthPaid > 0);
            // GetTodayStatsAsync returns a three-value tuple, compared field by field with the
            // dashboard's order count, payment and unpaid total in that order.
            Assert.Equal((stats.TodayOrders, stats.TodayPayment, stats.UnpaidTotal), today);
            // Channels with a null name are left out. The named ones must add up to MonthPaid
            // exactly.
            Assert.Equal(stats.MonthPaid, stats.ChannelBreakdown.Where(c => c.Channel != null).Sum(c => c.Amount));
            // TopDebtors must not be empty, and its first entry owes a positive amount and carries
            // a name.
            Assert.True(stats.TopDebtors[0].UnpaidAmount > 0 && stats.TopDebtors[0].CustomerName != null);
        }

        [Fact]
        public async Task Reconciliation_counts_the_active_receipts_and_the_order_detail_reads_a_voided_one_as_voided()
        {
            var demo = new SelroNexService();
            var page = new ReconciliationViewModel(demo);
            // The all preset widens the list past today's receipts. The load has to follow the
            // preset to use it.
            page.SelectedPreset = page.TimePresets.First(p => p.Key == "all");
            await page.LoadPaymentsAsync();
            PaymentModel receipt = page.Payments[0];
            // Counted before the void. The display below expects one fewer valid receipt and one
            // voided.
            int active = page.Payments.Count;

            await demo.VoidPaymentAsync(receipt.ReceiptNo, "错账");
            // No reload follows, so the display string has to be current as soon as this flag is
            // set.
            page.ShowVoidedPayments = true;

            // With 5 receipts loaded, the display must end with "4笔有效 · 1条已作废". The part before it
            // is not checked.
            Assert.EndsWith(string.Format("{0}笔有效 · 1条已作废", active - 1), page.PaymentsTotalDisplay);
            // The order's payment lines keep the voided receipt, flagged, with the amount
            // allocated to this order rather than the receipt total.
            OrderPaymentLine line = (await demo.GetOrderPaymentsAsync(receipt.Allocations[0].OrderNo)).Single(l => l.ReceiptNo == receipt.ReceiptNo);
            Assert.True(line.IsVoided);
            Assert.Equal(receipt.Allocations[0].Amount, line.Amount);
        }

        /// <summary>
        /// StatusText is read straight after construction with no await, so the demo detail is
        /// loaded by the constructor.
        /// </summary>
        [Fact]
        public async Task Order_detail_shows_the_status_of_its_order()
        {
            var demo = new SelroNexService();
            OrderModel order = (await DemoOrders(demo)).First(o => o.Status == OrderStatus.Completed);

            Assert.Equal("已完成", new OrderDetailViewModel(demo, null, order.OrderNo).StatusText);
        }

        /// <summary>
        /// An order created with a customer name and no phone must be accepted. The dispatch list
        /// filtered by phone (its second argument) includes the second order.
        /// </summary>
        [Fact]
        public async Task Demo_salesperson_lists_the_orders_they_created_and_the_dispatch_list_takes_orders_without_a_phone()
        {
            var demo = new SelroNexService();
            await demo.CreateOrderAsync(new OrderModel { CustomerName = "到店客" });
            OrderModel order = await demo.CreateOrderAsync(new OrderModel { CustomerPhone = "13800000009", CreatorAccount = "吴彦祖" });

            OrderPageResult dispatch = await demo.GetDispatchListAsync(null, "13800000009", false, false, false, false, false, false, false, null, null, null, null, false, 1, 100);
            Assert.Contains(order, dispatch.Items);
            // 吴彦祖, a salesperson without the view-all permission, signs in.
            await demo.SetCurrentStoreAsync(ResourceStrings.fqv(-1226146373));
            Assert.Contains(order, await DemoOrders(demo));
        }

        /// <summary>
        /// Runs without await: the constructor fills Orders, and setting the preset or the
        /// completion filter refilters them at once.
        /// </summary>
        [Fact]
        public void Reconciliation_completion_filter_narrows_the_orders_and_counts_the_completed_ones()
        {
            var page = new ReconciliationViewModel(new SelroNexService());
            // The page opens on today's orders.
            Assert.NotEmpty(page.Orders);
            page.SelectedPreset = page.TimePresets.First(p => p.Key == "all");
            int all = page.Orders.Count;

            // Under the completed filter, every listed order is Completed and the completed count
            // equals the list length.
            page.CompletionFilter = "已完成";
            Assert.All(page.Orders, o => Assert.Equal(OrderStatus.Completed, o.Status));
            Assert.Equal(page.Orders.Count, page.CompletedCount);
            int completed = page.CompletedCount;
            // Under the in-progress filter the completed count is 0 and the list holds between 1
            // and all minus completed. For example, 20 orders with 6 completed allow 1 to 14.
            page.CompletionFilter = "进行中";
            Assert.Equal(0, page.CompletedCount);
            Assert.InRange(page.Orders.Count, 1, all - completed);
        }

        [Fact]
        public async Task Demo_order_list_lists_a_new_order_and_its_orders_after_switching_stores_and_back()
        {
            var demo = new SelroNexService();
            var list = new OrderListViewModel(demo);
            List<StoreInfo> stores = await demo.GetMyStoresAsync();
            // Switching to the second store and back must bring back the first store's orders.
            await demo.SetCurrentStoreAsync(stores[1].StoreId);
            await demo.SetCurrentStoreAsync(stores[0].StoreId);
            OrderModel order = await demo.CreateOrderAsync(new OrderModel { CustomerName = "测试", CustomerPhone = "13800000001", OrderMode = "formal" });

            // The list was built before the order was created, so it has to be reloaded to include
            // it.
            await list.ReloadOrdersAsync();

            // 16 includes the new formal order, so the round trip lost none of the first store's
            // orders.
            Assert.Equal(16, list.TotalCount);
            Assert.Contains(list.Orders, o => o.OrderNo == order.OrderNo);
        }

        [Fact]
        public async Task Demo_cancel_moves_an_unpaid_order_to_the_recycle_bin_and_restore_brings_it_back()
        {
            var demo = new SelroNexService();
            var list = new OrderListViewModel(demo);
            // The list fills in its constructor. The chosen order is unpaid and not yet cancelled.
            OrderModel unpaid = list.Orders.First(o => o.PaidAmount == 0 && o.Status != OrderStatus.Cancelled);
            // The list refuses to cancel a paid order only, saying it is paid.
            Assert.False(list.Orders.First(o => o.PaidAmount > 0).CanCancel);
            Assert.True(unpaid.CanCancel);

            // Cancelled through the service, not the list. Showing the recycle bin then reloads,
            // and Single requires the bin to hold this order alone.
            await demo.CancelOrderAsync(unpaid.OrderNo, null);
            list.ShowRecycleCommand.Execute();
            Assert.Equal(unpaid.OrderNo, Assert.Single(list.Orders).OrderNo);
            // Restore takes the order as its command parameter. The bin empties at once, and the
            // active view lists the order again.
            list.RestoreOrderCommand.Execute(unpaid);
            Assert.Empty(list.Orders);
            list.ShowActiveCommand.Execute();
            Assert.Contains(list.Orders, o => o.OrderNo == unpaid.OrderNo);
        }

        [Fact]
        public void Demo_order_list_tabs_narrow_the_list_by_status_stage_and_mode()
        {
            var list = new OrderListViewModel(new SelroNexService());
            int all = list.TotalCount;

            // The cancelled tab has to match at least one seeded order, and each order it lists is
            // Cancelled.
            list.SelectedFilter = "已取消";
            Assert.NotEmpty(list.Orders);
            Assert.All(list.Orders, o => Assert.Equal(OrderStatus.Cancelled, o.Status));
            // The status tab is reset to all before the stage labels, so each stage label is
            // checked on its own.
            list.SelectedFilter = "全部";
            // Stage labels map onto order statuses: the awaiting-design label onto Pending and the
            // completed label onto Completed.
            foreach (var stage in new[] { ("待设计", OrderStatus.Pending), ("已完成", OrderStatus.Completed) })
            {
                list.SelectedStageFilter = stage.Item1;
                Assert.NotEmpty(list.Orders);
                Assert.All(list.Orders, o => Assert.Equal(stage.Item2, o.Status));
            }
            // An empty string clears the stage filter.
            list.SelectedStageFilter = string.Empty;
            // The seeded orders are formal ones.
            list.SelectedOrderModeFilter = "☆ 精简";
            // No order has the simplified mode, so the list state becomes Empty. The normal mode
            // brings back every order, matching the unfiltered count.
            Assert.Equal(LoadState.Empty, list.State);
            list.SelectedOrderModeFilter = "★ 普通";
            Assert.Equal(all, list.TotalCount);
        }

        [Fact]
        public async Task Demo_tag_picker_offers_the_seeded_tags()
        {
            var picker = new CustomerTagPickerViewModel(new SelroNexService(), null);

            await picker.LoadAsync();

            // The demo seeds five customer tags. The picker's second argument is null here.
            Assert.Equal(5, picker.Choices.Count);
        }

        [Fact]
        public async Task Demo_staff_edit_saves_the_member_the_dialog_edited()
        {
            var demo = new SelroNexService();

            // The staff dialog's member: the edited member's id, its nickname and role.
            await demo.UpdateStaffAsync(new StaffMember { MemberId = 2, InviteeUid = string.Empty, Nickname = "丁", Role = "业务员", IsActive = true });

            List<StaffMember> staff = await demo.GetStaffAsync();
            // The ids stay 1 to 6 in order, so the update replaced member 2 in place rather than
            // appending. Index 1 is that member, now with the new nickname.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, staff.Select(s => s.MemberId));
            Assert.Equal("丁", staff[1].Nickname);
        }

        [Fact]
        public async Task Demo_role_page_ticks_each_preset_roles_permissions_in_the_catalogue()
        {
            var demo = new SelroNexService();
            // Collects the tier codes of every group in the permission catalogue.
            List<string> tiers = (await demo.GetPermissionCatalogAsync()).Groups.SelectMany(g => g.Tiers).Select(t => t.Code).ToList();

            foreach (RoleSummary role in await demo.GetRolesAsync())
            {
                // As the role page ticks a catalogue tier.
                List<string> granted = SelroNexPermission.ExpandTiers((await demo.GetRoleDetailAsync(role.Code)).Permissions);
                Assert.True(tiers.Count(granted.Contains) > 0, role.Code);
            }
        }

        [Fact]
        public async Task Demo_price_book_page_loads_its_product_names_and_materials()
        {
            var page = new PriceBookManageViewModel(new SelroNexService());

            // After loading master data, the page holds 10 products, shows no missing-data hint,
            // and lets a new book be created.
            await page.LoadMasterDataAsync();

            Assert.Equal(10, page.Products.Count);
            Assert.False(page.HasMasterDataHint);
            Assert.True(page.NewBookCommand.CanExecute());
        }

        [Fact]
        public async Task Demo_customers_are_found_by_phone_after_the_edit_dialog_and_after_a_phone_is_revealed()
        {
            var demo = new SelroNexService();
            // The customer edit dialog's new customer: name, phone and remark.
            await demo.CreateCustomerAsync(new Customer { Name = "新客户", Phone = "13700000001", Remark = string.Empty });
            // The search text is set before the load, so the first load already filters by the new
            // customer's phone.
            var customers = new CustomerListViewModel(demo) { SearchText = "13700000001" };
            await customers.LoadCustomersAsync();
            Assert.Equal("新客户", Assert.Single(customers.Customers).Name);

            CustomerInfo seeded = (await demo.GetCustomersAsync(null)).Last();
            var detail = new CustomerDetailViewModel(demo, null, seeded.CustomerId);
            CustomerPhone phone = detail.Master.Phones[0];
            // Copied before reveal, so it holds the stored number that the lookup below uses.
            string number = phone.Number;
            detail.RevealPhoneCommand.Execute(phone);
            // The detail masks the number again after five seconds.
            await Task.Delay(5500);
            Assert.Equal(seeded.CustomerId, Assert.Single(await demo.FindCustomersByPhoneAsync(number)).CustomerId);
        }

        [Fact]
        public void Demo_customer_detail_shows_the_balance_the_customer_list_shows()
        {
            var demo = new SelroNexService();
            // The list's constructor loads customers. The first one with a positive balance is
            // taken.
            CustomerInfo owing = new CustomerListViewModel(demo).Customers.First(c => c.TotalBalance > 0);

            var detail = new CustomerDetailViewModel(demo, null, owing.CustomerId);

            // The detail must show the same balance as the list row.
            Assert.Equal(owing.TotalBalance, detail.Customer.TotalBalance);
        }

        [Fact]
        public async Task Operation_log_filters_start_again_on_the_first_page()
        {
            var demo = new SelroNexService();
            // A 1000-row read finds an entity type that occurs in the log, so the filter below
            // matches something.
            string type = (await demo.GetOperationLogsAsync(null, null, null, null, null, null, 1, 1000)).Items.First(e => e.EntityType != null).EntityType;
            // A page size of 1 makes page 2 exist, so the reset to page 1 can be seen.
            var log = new OperationLogViewModel(demo, null) { PageSize = 1 };

            log.CurrentPage = 2;
            // Changing the entity type or the keyword must send the pager back to page 1. The
            // items are not empty, so the filter kept the matching entry.
            log.SelectedEntityType = type;
            Assert.Equal(1, log.CurrentPage);
            Assert.NotEmpty(log.Items);
            log.CurrentPage = 2;
            log.SearchKeyword = type;
            Assert.Equal(1, log.CurrentPage);
        }

        [Fact]
        public void Demo_settings_page_opens_the_create_store_card()
        {
            var settings = new SelroNexSettingsViewModel(new SelroNexService());

            // The card with this title must open through the very CreateStoreCommand instance and
            // must be editable.
            SettingModule card = settings.StoreModules.Single(m => m.Title == "Dükkan Ekle");
            Assert.Same(settings.CreateStoreCommand, card.OpenCommand);
            Assert.False(card.IsReadOnly);
        }

        [Fact]
        public void Line_editor_keeps_the_fen_and_the_fractional_size_of_a_saved_line()
        {
            // Width, height, unit price and amount carry fractions that must survive load and
            // build unchanged: 1.5, 0.75, 12.5 and 25.
            var line = new OrderLineModel { ProductName = "灯箱", Unit = "m", Width = 1.5, Height = 0.75, Quantity = 2, UnitPrice = 12.5m, Amount = 25m, PriceSource = PriceSource.Manual };
            var editor = new ProductEditViewModel();

            editor.LoadLine(line);
            OrderLineModel saved = editor.BuildLine(line);
            // Boxed values are compared, so each expected value has the property's own type:
            // double for sizes and decimal for money.
            Assert.Equal(new object[] { 1.5, 0.75, 12.5m, 25m }, new object[] { saved.Width, saved.Height, saved.UnitPrice, saved.Amount });
            // A manual price is multiplied out again for a new quantity: 12.5 × 3.
            editor.Quantity = "3";
            Assert.Equal(37.5m, editor.BuildLine(line).Amount);
        }

        [Fact]
        public async Task Demo_quotation_of_the_new_order_dialog_is_made_formal_from_the_order_detail()
        {
            var demo = new SelroNexService();
            // The new-order dialog's quotation.
            OrderModel quotation = await demo.CreateOrderAsync(new OrderModel { CustomerPhone = "13800000001", OrderMode = "quotation" });
            // A quotation's detail offers the convert button. After the mode change, a fresh
            // detail reads the order as formal.
            Assert.True(new OrderDetailViewModel(demo, null, quotation.OrderNo).ShowConvertButton);

            // 转为正式, as the order detail sends it.
            Assert.NotNull(await demo.ChangeOrderModeAsync(quotation.OrderNo, "SUBMITTED", null));
            Assert.True(new OrderDetailViewModel(demo, null, quotation.OrderNo).IsFormal);
        }

        /// <summary>
        /// Stub upload: ignores the local file and progress, and returns the key prefix it was
        /// given with a.pdf appended as the stored path.
        /// </summary>
        private sealed class Upload : ISelroNexFileUploadService
        {
            public Task<SelroNexFileUploadResult> UploadFileAsync(string localFilePath, string objectKeyPrefix, IProgress<int> progress = null)
                => Task.FromResult(new SelroNexFileUploadResult { StoragePath = objectKeyPrefix + "a.pdf", OriginalName = "a.pdf" });
        }

        [Fact]
        public async Task An_uploaded_file_is_attached_to_its_order_under_its_key_kind_and_name()
        {
            // A real temporary file gives the uploader an existing path. The finally block deletes
            // it even when an assert fails.
            string file = Path.GetTempFileName();
            try
            {
                OrderAttachment attachment = await AttachmentUploader.UploadAttachmentAsync(new SelroNexService(), new Upload(), "ORD-001", file, "S", "INVOICE", null, null);

                // The path shows that the uploader builds the prefix "selronex/S/ORD-001/" from
                // store S and the order number. The kind and name pass through unchanged.
                Assert.Equal(new[] { "selronex/S/ORD-001/a.pdf", "INVOICE", "a.pdf" }, new[] { attachment.FilePath, attachment.Kind, attachment.FileName });
                // The order detail lists it among the invoices, as it attaches them.
                Assert.True(attachment.IsInvoice);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// The smallest IAllocationLine the tracker needs. CanToggle defaults to true, so the
        /// tracker may select any line.
        /// </summary>
        private sealed class Line : IAllocationLine
        {
            public decimal Balance { get; set; }
            public DateTime CreatedAt { get; set; }
            public bool IsSourceOrder { get; set; }
            public bool CanToggle { get; set; } = true;
            public bool IsSelected { get; set; }
            public decimal AllocatedAmount { get; set; }
        }

        /// <summary>
        /// Oldest first: at 300, the January line takes its 100 and the February line the other
        /// 200. At 80, the oldest takes all of it and the newer stays unselected. At 400, the lines
        /// cap at 100 and 250, and the 50 left over makes IsOverAllocated true.
        /// </summary>
        [Theory]
        [InlineData(300, 100, 200, false, false)]
        [InlineData(80, 80, 0, false, false)]
        [InlineData(400, 100, 250, true, true)]
        public void A_payment_is_spread_over_the_oldest_orders_first(double amount, double oldest, double newer, bool newerSelected, bool shortfall)
        {
            // The list is newest first, so the expected amounts hold only if the tracker orders
            // the lines by CreatedAt rather than by position.
            var lines = new List<Line>
            {
                new Line { Balance = 250m, CreatedAt = new DateTime(2024, 2, 1) },
                new Line { Balance = 100m, CreatedAt = new DateTime(2024, 1, 1) }
            };
            var tracker = new AllocationTracker<Line>(lines);

            // The amounts arrive as doubles because attribute arguments cannot be decimal
            // constants.
            tracker.SetManualAmount((decimal)amount);

            Assert.Equal((decimal)oldest, lines[1].AllocatedAmount);
            Assert.Equal((decimal)newer, lines[0].AllocatedAmount);
            // The newer line is selected exactly when it receives an amount.
            Assert.Equal(newerSelected || newer > 0, lines[0].IsSelected);
            Assert.Equal(shortfall, tracker.IsOverAllocated());
        }

        /// <summary>
        /// An owner may view financials, while the sales role may create but not view financials.
        /// An expired subscription denies even the owner. Both kinds of permission code are checked
        /// through the same Can call.
        /// </summary>
        [Theory]
        [InlineData("owner", "active", SelroNexPermission.SubmissionFinancialView, true)]
        [InlineData("sales_contract", "active", SelroNexPermission.SubmissionCreate, true)]
        [InlineData("sales_contract", "active", SelroNexPermission.SubmissionFinancialView, false)]
        [InlineData("owner", "expired", SelroNexPermission.SubmissionCreate, false)]
        [InlineData("sales_contract", "active", "order.create", true)]
        [InlineData("admin", "active", "finance.view", true)]
        [InlineData("sales_contract", "active", "order.view_financial", false)]
        public void Permissions_follow_the_role_while_the_subscription_is_active(string role, string status, string permission, bool allowed)
        {
            // IsOwner is derived from the role, so only the owner row sets it.
            var service = new SelroNexPermissionService(
                new StaffMember { MemberId = 7, RoleCode = role, IsOwner = role == "owner" },
                new Subscription { Status = status });

            Assert.Equal(allowed, service.Can(permission));
            // After Reset, the permission that was just checked is denied, whatever the role.
            service.Reset();
            Assert.False(service.Can(permission));
        }

        // An area book: up to 1 m² at 100 yuan/m² billed at least 0.5 m², above it 80 yuan/m²; 60 yuan
        // per order at least.
        private static PriceBook AreaBook() => new PriceBook
        {
            ProductId = "P1", MaterialId = "M1", Measure = PriceMeasure.Area, MinChargeFen = 6000,
            Boundaries = new List<decimal?> { 0m, 1m, null },
            Rules = new List<PriceRule>
            {
                new PriceRule { Calc = PriceCalc.Area, UnitPriceFen = 10000, MinBillable = 0.5m, Step = 0.01m, Rounding = "half_up" },
                new PriceRule { Calc = PriceCalc.Area, UnitPriceFen = 8000, Step = 0.01m, Rounding = "half_up" }
            }
        };

        /// <summary>
        /// 500×400 mm is 0.2 m², so tier 0 at 100 yuan, raised to the 0.5 m² minimum: 50 a piece,
        /// 100 for two, above the 60 minimum. One piece at 50 is raised to 60, so both flags are
        /// set. 120×100 cm is 1.2 m², so tier 1 at 80: 96.
        /// </summary>
        [Theory]
        [InlineData(500, 400, "mm", 2, 0, 50, 100, true, false)]
        [InlineData(500, 400, "mm", 1, 0, 50, 60, true, true)]
        [InlineData(120, 100, "cm", 1, 1, 96, 96, false, false)]
        public void A_quote_takes_the_tier_of_its_size_its_minimum_billable_and_the_minimum_charge(
            double width, double height, string unit, int quantity, int tier, double unitPrice, double amount, bool minBillable, bool minCharge)
        {
            // Prices are stored in fen and read back in yuan: 10000 fen per m² becomes 100.
            QuotePriceResult quote = QuotePriceCalculator.Calculate(AreaBook(), width, height, unit, quantity);

            Assert.True(quote.HasPrice);
            Assert.Equal(tier, quote.MatchedIndex);
            Assert.Equal((decimal)unitPrice, quote.UnitPriceYuan);
            Assert.Equal((decimal)amount, quote.AmountYuan);
            Assert.Equal(minBillable, quote.MinBillableHit);
            Assert.Equal(minCharge, quote.MinChargeHit);
        }

        [Fact]
        public void A_size_book_gives_no_price_without_a_size_or_with_broken_tiers()
        {
            // A null width gives no price and an explanation text.
            QuotePriceResult noSize = QuotePriceCalculator.Calculate(AreaBook(), null, 400, "mm", 1);
            PriceBook broken = AreaBook();
            // Two boundaries mark a single tier while the book keeps two rules. That mismatch must
            // give no price.
            broken.Boundaries = new List<decimal?> { 0m, null };

            Assert.False(noSize.HasPrice);
            Assert.False(string.IsNullOrEmpty(noSize.Explanation));
            Assert.False(QuotePriceCalculator.Calculate(broken, 500, 400, "mm", 1).HasPrice);
        }

        /// <summary>
        /// Beside the intact P1/M1 book, a P2 book keeps three boundaries but only one rule. The
        /// missing flags win over a matching book, a material name without an id is custom, a
        /// missing product id is custom, and P2 is Invalid.
        /// </summary>
        [Theory]
        [InlineData("P1", "M1", null, false, false, "Found")]
        [InlineData("P1", "M2", null, false, false, "NoBook")]
        [InlineData("P1", null, "亚克力", false, false, "CustomMaterial")]
        [InlineData(null, "M1", null, false, false, "CustomProduct")]
        [InlineData("P1", "M1", null, true, false, "ProductStale")]
        [InlineData("P1", "M1", null, false, true, "MaterialStale")]
        [InlineData("P2", "M1", null, false, false, "Invalid")]
        public void The_price_book_of_a_line_is_found_by_its_product_and_material(string productId, string materialId, string materialName, bool productMissing, bool materialMissing, string status)
        {
            PriceBook broken = AreaBook();
            broken.ProductId = "P2";
            broken.Rules.RemoveAt(1);

            PriceBookLookupResult result = PriceBookLookup.Resolve(new[] { AreaBook(), broken }, productId, materialId, materialName, productMissing, materialMissing);

            Assert.Equal(status, result.Status.ToString());
            // HasBook is true only for the Found status.
            Assert.Equal(status == "Found", result.HasBook);
        }

        [Fact]
        public void Customer_record_reads_cents_as_yuan_the_primary_phone_and_the_creator_as_favourite()
        {
            // Json.NET accepts the unquoted names and single-quoted strings. The balance is in
            // cents, and the second phone is marked primary.
            JObject record = JObject.Parse(@"{ customerId: 'C9', name: '张三', createdBy: 'U1', totalBalance: 12345,
                phones: [ { phoneId: 1, phone: '13800000001' }, { phoneId: 2, phone: '13800000002', isPrimary: true } ] }");

            // The third argument is the current user's id, the same value as the record's
            // createdBy.
            CustomerInfo info = CustomerMapping.ToCustomerInfo(record, 3, "U1");

            Assert.Equal("C9", info.CustomerId);
            Assert.Equal(123.45m, info.TotalBalance);
            // The phone id comes from the primary phone (2), not the first one.
            Assert.Equal(2, info.PhoneId);
            // The customer is a favourite because the current user created it.
            Assert.True(info.IsFavorite);
        }
    }

    /// <summary>
    /// The online client reading the back end's replies (a server on this machine), and the demo
    /// switch that sends the same calls to the demo data instead. It points DRARERIA_API_BASE_URL at
    /// its server for one call, so it runs in the session tests' collection, not beside them.
    /// </summary>
    [Collection(nameof(SessionLoginTests))]
    public class SelroNexClientTests : IDisposable
    {
        /// <summary>
        /// A fresh listener for each test instance. Dispose closes it.
        /// </summary>
        private readonly HttpListener backEnd;
        private readonly string baseUrl;
        /// <summary>
        /// The listener's callback adds to these lists under a lock, since the callback can run off
        /// the test's thread.
        /// </summary>
        private readonly List<Uri> requests = new List<Uri>();
        private readonly List<string> methods = new List<string>();
        /// <summary>
        /// Each test sets this before its first request. It receives the request path and returns
        /// the body to send back.
        /// </summary>
        private Func<string, string> reply;

        public SelroNexClientTests()
        {
            // The base URL evidently ends in a slash: appending "api" yields the "/api/…" paths
            // that the tests expect.
            backEnd = LocalServer.Start(string.Empty, out baseUrl);
            LocalShopClient.Default.BaseUrl = baseUrl + "api";
            // The shared default client and current store id are set for every test, which is why
            // S1 appears in the expected queries.
            Http.CurrentStoreId = "S1";
            LocalServer.Serve(backEnd, request =>
            {
                lock (requests) { requests.Add(request.Url); methods.Add(request.HttpMethod); }
                return reply(request.Url.AbsolutePath);
            });
        }

        public void Dispose()
        {
            backEnd.Close();
        }

        // The store calls read here go out on the client's own connection; its session client only
        // carries the sign-in, so the attached flavour (a token from the local host) will do.
        private static SelroNexService2 Online()
        {
            // Each call gets a fresh session and client pair, so no sign-in state carries over
            // between calls.
            var session = new UserSessionService(new ChangeNotifier());
            return new SelroNexService2(new DrareriaHttpClient(session, new TokenAuthenticator(0, new SessionProvider(session))), session);
        }

        // Runs one call with DRARERIA_API_BASE_URL pointed at the test's server.
        private async Task<T> OnBackEnd<T>(Func<Task<T>> call)
        {
            // The previous value is restored in finally, so a failing call still leaves the
            // variable as it was.
            string previousBaseUrl = Environment.GetEnvironmentVariable("DRARERIA_API_BASE_URL");
            Environment.SetEnvironmentVariable("DRARERIA_API_BASE_URL", baseUrl);
            try
            {
                return await call();
            }
            finally
            {
                Environment.SetEnvironmentVariable("DRARERIA_API_BASE_URL", previousBaseUrl);
            }
        }

        [Fact]
        public async Task Product_lists_filter_by_the_callers_category_and_kind()
        {
            // The reply is only a success envelope with an empty data object. The test checks the
            // query the online call sent.
            reply = path => new JObject { [ResourceStrings.fqv(-1226164381)] = 10000, [ResourceStrings.fqv(-1226151058)] = new JObject() }.ToString();

            // The new-order dialog's goods: the demo's products of no kind are template products.
            List<Product> goods = await new SelroNexService().GetProductsAsync(null, null, true, Product.KindTemplate);
            // The demo call sends nothing to the listener, so requests[0] is this online call.
            await OnBackEnd(() => Online().GetProductsAsync(null, "C1", true, "product"));

            Assert.Equal(10, goods.Count);
            Assert.All(goods, p => Assert.Null(p.Kind));
            // The leading "&" shows that category and kind are appended after other parameters.
            Assert.Contains("&categoryId=C1", requests[0].Query);
            Assert.Contains("&kind=product", requests[0].Query);
        }

        [Fact]
        public async Task Store_saves_reach_the_back_end_with_their_own_method()
        {
            reply = path => "{\"code\":10000,\"data\":{}}";
            var session = new UserSessionService(new ChangeNotifier());
            var client = new DrareriaHttpClient(session, new TokenAuthenticator(0, new SessionProvider(session)));

            // The store's updates go out through this client as PUT (SelroNexService2's PutJsonAsync); a
            // method other than POST must not turn into GET.
            HttpProxyResponse response = await client.SendHttpRequestAsync(new HttpProxyRequest { Method = "PUT", Url = baseUrl + "api/crm/roles/R1" });

            Assert.True(response.Success);
            Assert.Equal("PUT", Assert.Single(methods));
        }

        [Fact]
        public async Task Dashboard_trend_sends_its_preset_apart_from_the_dates()
        {
            reply = path => "{\"code\":10000,\"data\":[{\"date\":\"2024-03-05\",\"orderCount\":4}]}";

            // The preset goes out as the granularity parameter. Null dates add nothing, as the
            // exact query below shows.
            List<DailyTrendPoint> points = await OnBackEnd(() => Online().GetDailyTrendAsync("30d", null, null));

            Assert.Equal(4, Assert.Single(points).OrderCount);
            Assert.Equal("?storeId=S1&granularity=30d", requests[0].Query);
            // The demo reads the dashboard's presets too: the 90-day option is 90 days.
            Assert.Equal(90, (await new SelroNexService().GetDailyTrendAsync("90d", null, null)).Count);
        }

        [Fact]
        public async Task Reconciliation_asks_for_the_current_store_and_the_customer()
        {
            reply = path => "{\"code\":10000,\"data\":[]}";

            // The query expected below contains only the store, the phone as keyword and a page
            // size of 200. The null dates and the all method are left out.
            await OnBackEnd(() => Online().GetReconciliationAsync("13800000001", null, null, "全部"));

            Assert.Equal("?storeId=S1&keyword=13800000001&pageSize=200", requests[0].Query);
            // The demo's payment list takes the page's method filter ("全部": any) and customer.
            var demo = new SelroNexService();
            // With the all method and no customer, the demo lists every payment. [0] needs at
            // least one to exist.
            PaymentModel any = (await demo.GetPaymentsAsync(null, null, "全部", null))[0];
            // Filtering by that receipt's phone keeps the receipt and drops payments of other
            // phones.
            List<PaymentModel> ofCustomer = await demo.GetPaymentsAsync(null, null, "全部", any.CustomerPhone);
            Assert.Contains(ofCustomer, p => p.ReceiptNo == any.ReceiptNo);
            Assert.All(ofCustomer, p => Assert.Equal(any.CustomerPhone, p.CustomerPhone));
        }

        [Fact]
        public async Task Orders_of_a_customer_read_amounts_and_the_deposit_from_cents()
        {
            // The field names come from the resource table. The three amounts are in cents.
            JObject order = new JObject
            {
                [ResourceStrings.Get(-1226177026)] = "SO-1",
                [ResourceStrings.Get(-1226176636)] = "C9",
                [ResourceStrings.Get(-1226174309)] = 12345,
                [ResourceStrings.Get(-1226177904)] = 5000,
                [ResourceStrings.Get(-1226150887)] = 1999
            };
            // The order is wrapped in the records array of a paged reply.
            reply = path => new JObject { ["code"] = 10000, ["data"] = new JObject { ["records"] = new JArray(order) } }.ToString();

            // Runs without OnBackEnd, yet the request still reaches this listener, as the single
            // recorded path shows.
            List<OrderModel> orders = await Online().GetCustomerOrdersByIdAsync("C9");

            OrderModel read = Assert.Single(orders);
            Assert.Equal("/api/crm/orders/page", Assert.Single(requests).AbsolutePath);
            Assert.Equal("SO-1", read.OrderNo);
            // Cents become yuan: 12345 is 123.45, 5000 is 50 and 1999 is 19.99.
            Assert.Equal(123.45m, read.TotalAmount);
            Assert.Equal(50m, read.PaidAmount);
            Assert.Equal(19.99m, read.DepositAmount);
            Assert.Equal(ResourceStrings.Get(-1226150166), read.OrderMode);
        }

        [Fact]
        public async Task Invitations_of_the_current_store_are_sent_and_the_others_received()
        {
            reply = path => new JObject
            {
                ["code"] = 10000,
                ["data"] = new JObject { ["items"] = new JArray(new JObject { ["invitationId"] = 1, ["shopId"] = "S1" }, new JObject { ["invitationId"] = 2, ["shopId"] = "S2" }) }
            }.ToString();
            // Invitations are split by shop id: S1 matches the current store and lands in Sent, S2
            // in Received.
            StaffInvitationPage page = await OnBackEnd(() => Online().GetStaffInvitationsAsync());

            Assert.Equal(1, Assert.Single(page.Sent).InvitationId);
            Assert.Equal(2, Assert.Single(page.Received).InvitationId);
        }

        [Fact]
        public async Task Demo_mode_answers_from_the_demo_data_and_leaving_it_reads_the_catalogue_online()
        {
            // The field names come from the resource table. The price is in fen.
            JObject product = new JObject
            {
                [ResourceStrings.fqv(-1226176966)] = "P7",
                [ResourceStrings.fqv(-1226177881)] = "灯箱",
                [ResourceStrings.fqv(-1226153610)] = 1250,
                [ResourceStrings.fqv(-1226177843)] = false
            };
            reply = path => new JObject
            {
                [ResourceStrings.fqv(-1226164381)] = 10000,
                [ResourceStrings.fqv(-1226151058)] = new JObject { [ResourceStrings.fqv(-1226164401)] = new JArray(product) }
            }.ToString();
            // Wraps the demo service as the backup and the online service as the main one.
            var store = new FailoverSelroNexService(new SelroNexService(), Online());

            // While using the backup, calls answer from the demo and no request reaches the
            // listener.
            store.SetUsingBackup(true);
            List<Product> demo = await store.GetProductsAsync();
            Assert.Empty(requests);
            Assert.NotEmpty(demo);

            // Leaving the backup sends the same call online, as a single request to the products
            // path.
            store.SetUsingBackup(false);
            List<Product> products = await OnBackEnd(() => store.GetProductsAsync());

            Product online = Assert.Single(products);
            Assert.Equal("/api/products", Assert.Single(requests).AbsolutePath);
            // Boxed comparison: 1250L has to be a long to equal SalePriceFen, since a boxed int
            // never equals a boxed long.
            Assert.Equal(new object[] { "P7", "灯箱", 1250L, false }, new object[] { online.ProductId, online.Name, online.SalePriceFen, online.IsActive });
        }
    }
}
