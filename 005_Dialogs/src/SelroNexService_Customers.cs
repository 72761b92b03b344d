/*
 * Serves customers, customer tags, unpaid orders and payment receipts from in-memory lists, and
 * every method returns an already completed Task. Orders reach a customer by CustomerId, or by the
 * customer's phone numbers when no order carries that id. Seeding runs in order: SeedCustomers
 * builds one customer per distinct order phone, then AssignMissingCustomerIds fills blank ids on
 * orders and payments, and SeedTags tags the first customers. Customer lookups write derived tags
 * and totals back onto the stored Customer objects. Receipts must have allocations that sum to the
 * total to the cent and belong to one phone number before any order is recalculated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

internal sealed partial class SelroNexService : ISelroNexService
{
    public Task<List<OrderModel>> GetCustomerOrdersAsync(string phone)
    {
        // Matches the phone exactly against every number of every customer, and the first customer
        // found wins.
        Customer customer = customers.FirstOrDefault(c => c.Phones?.Any(p => p.Number == phone) ?? false);
        // With no matching customer, orders are filtered by their own CustomerPhone. With one, the
        // customer's orders are kept only if QueryOrders also returns them. Both paths sort newest
        // first.
        return Task.FromResult((customer == null
            ? QueryOrders().Where(o => o.CustomerPhone == phone)
            : OrdersOf(customer).Where(o => QueryOrders().Contains(o))).OrderByDescending(o => o.CreatedAt).ToList<OrderModel>());
    }

    public Task<List<Customer>> SearchCustomersAsync(string keyword)
    {
        // A blank or whitespace keyword returns the first 20 customers unfiltered. Otherwise the
        // keyword is a case-sensitive substring of the name or of any phone number, still capped
        // at 20.
        List<Customer> result = string.IsNullOrWhiteSpace(keyword)
            ? customers.Take(20).ToList<Customer>()
            : customers.Where(c => (c.Name != null && c.Name.Contains(keyword))
                                   || (c.Phones?.Any(p => p.Number != null && p.Number.Contains(keyword)) ?? false))
                       .Take(20)
                       .ToList<Customer>();
        foreach (Customer customer in result)
        {
            // Writes the resolved tags onto the stored customer objects, not onto copies, so later
            // readers see them too.
            customer.Tags = this.BuildStageCounts(customer.TagIds);
        }
        return Task.FromResult<List<Customer>>(result);
    }

    public Task<List<Customer>> FindCustomersByPhoneAsync(string phoneNumber)
    {
        // Needs an exact number match and returns every customer that shares the number, possibly
        // none.
        return Task.FromResult<List<Customer>>(customers.Where(c => c.Phones?.Any(p => p.Number == phoneNumber) ?? false).ToList<Customer>());
    }

    public Task<Customer> GetCustomerByIdAsync(string customerId)
    {
        Customer customer = customers.FirstOrDefault(c => c.CustomerId == customerId);
        // The customer detail reads the order count, balance and tags off the record, as the list
        // derives them from the customer's orders.
        if (customer != null)
        {
            // TotalOrders and TotalBalance skip orders without a phone, but LastOrderDate uses all
            // of them, so the date can come from an order that is not counted.
            CustomerInfo info = BuildCustomerInfo(customer);
            customer.TotalOrders = info.TotalOrders;
            customer.TotalBalance = info.TotalBalance;
            customer.LastOrderDate = info.LastOrderDate;
            customer.Tags = info.Tags;
        }
        return Task.FromResult<Customer>(customer);
    }

    public Task<Customer> CreateCustomerAsync(Customer customer)
    {
        if (customer == null)
        {
            // A null customer is neither stored nor given an id.
            return Task.FromResult<Customer>(null);
        }
        if (string.IsNullOrEmpty(customer.CustomerId))
        {
            // Takes the next value of the shared counter, the same one SeedCustomers uses, so
            // seeded and new ids do not collide.
            customer.CustomerId = NextCustomerId();
        }
        if (customer.CreatedAt == default(DateTime))
        {
            customer.CreatedAt = DateTime.Now;
        }
        // The customer edit dialog gives a new customer its number in Phone alone.
        if (customer.Phones?.Count == 0 && !string.IsNullOrEmpty(customer.Phone))
            customer.Phones.Add(CreatePhone(customer.Phone, "手机", true));
        // Runs after the phone fallback above, so a phone added from Phone becomes the single
        // primary one.
        EnsurePrimaryContacts(customer);
        customers.Add(customer);
        return Task.FromResult<Customer>(customer);
    }

    public Task<Customer> UpdateCustomerAsync(Customer customer)
    {
        if (customer == null)
        {
            return Task.FromResult<Customer>(null);
        }
        // The match is by CustomerId. If none exists, nothing is stored, but the caller's object
        // still comes back as if saved.
        Customer existing = customers.FirstOrDefault(c => c.CustomerId == customer.CustomerId);
        if (existing != null)
        {
            // CreatedAt and CreatedBy come from the stored record, so an edit cannot change them.
            customer.CreatedAt = existing.CreatedAt;
            customer.CreatedBy = existing.CreatedBy;
            customer.UpdatedAt = new DateTime?(DateTime.Now);
            customer.UpdatedBy = "操作员";
            EnsurePrimaryContacts(customer);
            // Swaps in the caller's object at the old index, which keeps the list order but drops
            // fields the caller left unset.
            customers[customers.IndexOf(existing)] = customer;
        }
        return Task.FromResult<Customer>(customer);
    }

    private string NextCustomerId()
    {
        // Post-increment returns the current counter, then bumps it. A counter of 7 gives
        // "C00007". D5 only pads, so 123456 gives "C123456".
        return string.Format("C{0:D5}", customerIdCounter++);
    }

    private void SeedCustomers()
    {
        // GroupBy keeps the order in which each phone first appears, which fixes which customers
        // end up at index 0, 1 and 2 for the extra phones and tags.
        foreach (IGrouping<string, OrderModel> group in orders.GroupBy(o => o.CustomerPhone))
        {
            // The name comes from the newest order, while CreatedAt below uses the earliest.
            OrderModel latest = group.OrderByDescending(o => o.CreatedAt).First<OrderModel>();
            int index = Array.IndexOf<string>(seedPhoneKeys, group.Key);
            // A phone found in seedPhoneKeys takes the nicknames entry at that index, wrapping
            // with the modulo, as its address. Other phones get no address.
            string address = index >= 0 ? nicknames[index % nicknames.Length] : null;
            Customer customer = new Customer
            {
                CustomerId = NextCustomerId(),
                Name = latest.CustomerName
            };
            customer.CreatedAt = group.Min(o => o.CreatedAt);
            customer.CreatedBy = "操作员";
            customer.Phones = new List<CustomerPhone>
            {
                CreatePhone(group.Key, "微信", true)
            };
            List<CustomerAddress> addresses;
            if (!string.IsNullOrEmpty(address))
            {
                addresses = new List<CustomerAddress>();
                addresses.Add(new CustomerAddress
                {
                    Label = "送货地址",
                    Detail = address,
                    IsPrimary = true
                });
            }
            else
            {
                addresses = new List<CustomerAddress>();
            }
            customer.Addresses = addresses;
            customers.Add(customer);
        }
        if (customers.Count > 0)
        {
            // Only the first two seeded customers get a second phone, and each of those is marked
            // non-primary.
            customers[0].Phones.Add(CreatePhone("13800138099", "手机", false));
        }
        if (customers.Count > 1)
        {
            customers[1].Phones.Add(CreatePhone("13900139000", "座机", false));
        }
        foreach (Customer customer in customers)
        {
            foreach (CustomerPhone phone in customer.Phones)
            {
                // Numbers only the phones that still have PhoneId 0. Pre-increment gives the first
                // one phoneIdCounter plus one.
                if (phone.PhoneId == 0)
                {
                    phone.PhoneId = ++phoneIdCounter;
                }
            }
        }
    }

    private List<OrderModel> OrdersOf(Customer customer)
    {
        if (!string.IsNullOrEmpty(customer?.CustomerId))
        {
            // Orders stamped with the customer's id take precedence over phone matching.
            List<OrderModel> byId = orders.Where<OrderModel>(o => o.CustomerId == customer.CustomerId).ToList<OrderModel>();
            if (byId.Count > 0)
            {
                return byId;
            }
        }
        // Falls back to all the customer's numbers when no order carries its id. A null customer
        // yields an empty set and so no orders.
        HashSet<string> phones = new HashSet<string>(customer?.Phones?.Select(p => p.Number) ?? Enumerable.Empty<string>());
        return orders.Where<OrderModel>(o => phones.Contains(o.CustomerPhone)).ToList<OrderModel>();
    }

    private void AssignMissingCustomerIds()
    {
        foreach (OrderModel order in orders)
        {
            if (string.IsNullOrEmpty(order.CustomerId))
            {
                // Takes the id of the first customer holding that exact number. It stays null when
                // nobody does or the phone is empty.
                order.CustomerId = FindCustomerIdByPhone(order.CustomerPhone);
            }
        }
        foreach (PaymentModel payment in payments)
        {
            if (string.IsNullOrEmpty(payment.CustomerId))
            {
                payment.CustomerId = FindCustomerIdByPhone(payment.CustomerPhone);
            }
        }
    }

    private string FindCustomerIdByPhone(string number)
    {
        if (!string.IsNullOrEmpty(number))
        {
            return customers.FirstOrDefault(c => c.Phones?.Any(p => p.Number == number) ?? false)?.CustomerId;
        }
        return null;
    }

    private CustomerInfo BuildCustomerInfo(Customer customer)
    {
        List<OrderModel> customerOrders = this.OrdersOf(customer);
        // With three orders, one lacking a phone, TotalOrders is 2 and TotalBalance sums only
        // those two balances.
        List<OrderModel> counted = customerOrders.Where(o => !string.IsNullOrEmpty(o.CustomerPhone)).ToList<OrderModel>();
        return new CustomerInfo
        {
            CustomerId = customer.CustomerId,
            Phone = customer.PrimaryPhone,
            Name = customer.Name,
            Address = customer.PrimaryAddress?.Detail,
            CreatedAt = new DateTime?(customer.CreatedAt),
            IsFavorite = customer.IsFavorite,
            Tags = this.BuildStageCounts(customer.TagIds),
            TotalOrders = counted.Count,
            TotalBalance = counted.Sum(o => o.Balance),
            LastOrderDate = customerOrders.Count > 0 ? new DateTime?(customerOrders.Max(o => o.CreatedAt)) : default(DateTime?)
        };
    }

    private void SeedTags()
    {
        customerTags.Add(new CustomerTag
        {
            TagId = "tag-wholesale",
            Name = "批发客户",
            Color = "#2196F3",
            IsSpecial = true,
            SortOrder = 1
        });
        customerTags.Add(new CustomerTag
        {
            TagId = "tag-vip",
            Name = "VIP客户",
            Color = "#E91E63",
            IsSpecial = true,
            SortOrder = 2
        });
        customerTags.Add(new CustomerTag
        {
            TagId = "tag-regular",
            Name = "常客",
            Color = "#4CAF50",
            IsSpecial = false,
            SortOrder = 3
        });
        customerTags.Add(new CustomerTag
        {
            TagId = "tag-important",
            Name = "重要",
            Color = "#FF9800",
            IsSpecial = false,
            SortOrder = 4
        });
        customerTags.Add(new CustomerTag
        {
            TagId = "tag-new",
            Name = "新客户",
            Color = "#9C27B0",
            IsSpecial = false,
            SortOrder = 5
        });
        // Tags only the customers already seeded, so with fewer than three customers the later
        // assignments are skipped.
        if (customers.Count > 0)
        {
            customers[0].TagIds = new List<string>
            {
                "tag-important",
                "tag-regular"
            };
        }
        if (customers.Count > 1)
        {
            customers[1].TagIds = new List<string> { "tag-new" };
        }
        if (customers.Count > 2)
        {
            customers[2].TagIds = new List<string> { "tag-wholesale" };
        }
    }

    private List<CustomerTag> BuildStageCounts(List<string> tagIds)
    {
        // A null list gives no tags. Ids that FindCustomerTag cannot resolve are dropped, and the
        // remaining tags keep the order of tagIds.
        return (tagIds ?? new List<string>())
            .Select(FindCustomerTag)
            .Where(t => t != null)
            .ToList<CustomerTag>();
    }

    public Task<List<CustomerTag>> GetCustomerTagsAsync()
    {
        // Sorted on read, so tags added by UpsertCustomerTagAsync need no re-sorting. Equal
        // SortOrder values keep insertion order.
        return Task.FromResult<List<CustomerTag>>(customerTags.OrderBy(t => t.SortOrder).ToList<CustomerTag>());
    }

    public Task SetCustomerFavoriteAsync(string customerId, bool isFavorite)
    {
        Customer customer = customers.FirstOrDefault(c => c.CustomerId == customerId);
        if (customer != null)
        {
            customer.IsFavorite = isFavorite;
            customer.UpdatedAt = new DateTime?(DateTime.Now);
            customer.UpdatedBy = "操作员";
        }
        // An unknown id is ignored and its audit fields stay untouched.
        return Task.FromResult<object>(null);
    }

    public Task UpsertCustomerTagAsync(CustomerTag tag)
    {
        if (tag == null)
        {
            return Task.FromResult<object>(null);
        }
        if (string.IsNullOrEmpty(tag.TagId))
        {
            // A tag without an id gets "tag-" followed by a new GUID, so it is always added, never
            // matched.
            tag.TagId = string.Format("tag-{0}", Guid.NewGuid());
        }
        CustomerTag existing = customerTags.FirstOrDefault(t => t.TagId == tag.TagId);
        if (existing != null)
        {
            int index = customerTags.IndexOf(existing);
            // Replacing at the same index keeps the tag's place in the list. The new object takes
            // over every field, SortOrder included.
            customerTags[index] = tag;
        }
        else
        {
            customerTags.Add(tag);
        }
        return Task.FromResult<object>(null);
    }

    public Task<int> DeleteCustomerTagAsync(string tagId)
    {
        CustomerTag tag = customerTags.FirstOrDefault(t => t.TagId == tagId);
        if (tag == null)
        {
            // An unknown tag id returns 0 and leaves customers' TagIds alone.
            return Task.FromResult<int>(0);
        }
        int num = 0;
        foreach (Customer customer in customers)
        {
            // The count is of customers that carried the tag, and it is what the method returns.
            if (customer.TagIds != null && customer.TagIds.Remove(tagId))
            {
                num++;
            }
        }
        customerTags.Remove(tag);
        return Task.FromResult<int>(num);
    }

    private static void EnsurePrimaryContacts(Customer customer)
    {
        // Leaves exactly one primary phone. The first flagged one is kept, or, when none is
        // flagged, the first in the list.
        if (customer.Phones != null && customer.Phones.Count > 0)
        {
            if (!customer.Phones.Any(p => p.IsPrimary))
            {
                customer.Phones[0].IsPrimary = true;
            }
            bool seenPrimary = false;
            foreach (CustomerPhone phone in customer.Phones)
            {
                if (phone.IsPrimary)
                {
                    if (seenPrimary)
                    {
                        phone.IsPrimary = false;
                    }
                    else
                    {
                        seenPrimary = true;
                    }
                }
            }
        }
        if (customer.Addresses != null && customer.Addresses.Count > 0)
        {
            // Addresses only get a primary when none has one. Several primaries are left as they
            // are.
            if (!customer.Addresses.Any(a => a.IsPrimary))
            {
                customer.Addresses[0].IsPrimary = true;
            }
        }
    }

    public Task<List<OrderModel>> GetUnpaidOrdersAsync(string customerId)
    {
        // Only a positive balance counts as unpaid. A blank customerId returns unpaid orders of
        // every customer.
        IEnumerable<OrderModel> unpaid = QueryOrders().Where(o => o.Balance > 0);
        if (!string.IsNullOrWhiteSpace(customerId))
        {
            unpaid = unpaid.Where(o => o.CustomerId == customerId);
        }
        return Task.FromResult<List<OrderModel>>(unpaid.OrderByDescending(o => o.CreatedAt).ToList<OrderModel>());
    }

    public Task RecordPaymentAsync(string orderNo, PaymentRecordModel record)
    {
        // An unknown order number records nothing and still completes normally.
        OrderModel order = orders.FirstOrDefault(o => o.OrderNo == orderNo);
        if (order != null)
        {
            payments.Add(new PaymentModel
            {
                ReceiptNo = this.GenerateReceiptNo(record.PaidAt),
                CustomerId = order.CustomerId,
                CustomerPhone = order.CustomerPhone,
                CustomerName = order.CustomerName,
                PaidAt = ((record.PaidAt == default(DateTime)) ? DateTime.Now : record.PaidAt),
                Method = record.Method,
                TotalAmount = record.Amount,
                OperatorName = record.OperatorName,
                OperatorMember = FindStaffBrief(record.OperatorName),
                VoucherPath = record.VoucherPath,
                Note = record.Note,
                Allocations = new List<PaymentAllocation>
                {
                    new PaymentAllocation
                    {
                        // A single allocation carries the whole amount to this one order.
                        OrderNo = orderNo,
                        Amount = record.Amount,
                        OrderNameSnapshot = order.ProductSummary
                    }
                }
            });
            // Runs after the payment is added, so a recalculation that reads the payments list
            // includes it.
            RecalculateOrderPayments(order);
        }
        return Task.FromResult<object>(null);
    }

    public Task<PaymentModel> RecordReceiptAsync(PaymentModel payment)
    {
        if (payment == null)
        {
            return Task.FromResult<PaymentModel>(null);
        }
        List<PaymentAllocation> allocations = payment.Allocations ?? new List<PaymentAllocation>();
        if (allocations.Count == 0)
        {
            return Task.FromResult<PaymentModel>(null);
        }
        // Compared in whole cents. A total of 100.00 against allocations of 60.004 and 39.996
        // gives 10000 against 6000 plus 4000, and passes.
        if (ToMinorUnits(payment.TotalAmount) != allocations.Sum(a => ToMinorUnits(a.Amount)))
        {
            return Task.FromResult<PaymentModel>(null);
        }
        // Rejects a receipt whose orders span more than one phone number. Unknown order numbers
        // and empty phones are filtered out and do not count.
        if (allocations.Select(a => orders.FirstOrDefault(o => o.OrderNo == a.OrderNo)?.CustomerPhone)
                       .Where(n => !string.IsNullOrEmpty(n))
                       .Distinct<string>().ToList<string>().Count > 1)
        {
            return Task.FromResult<PaymentModel>(null);
        }
        if (string.IsNullOrEmpty(payment.CustomerId))
        {
            // The customer id comes from the first allocation's order alone, which the phone check
            // above keeps consistent.
            payment.CustomerId = orders.FirstOrDefault(o => o.OrderNo == allocations[0].OrderNo)?.CustomerId;
        }
        if (string.IsNullOrEmpty(payment.ReceiptNo))
        {
            // Numbered from PaidAt before it is defaulted, so the number can be generated from an
            // unset date.
            payment.ReceiptNo = this.GenerateReceiptNo(payment.PaidAt);
        }
        if (payment.PaidAt == default(DateTime))
        {
            payment.PaidAt = DateTime.Now;
        }
        // Stored before the orders are recalculated. Allocations to unknown orders stay on the
        // receipt but update nothing.
        payments.Add(payment);
        foreach (PaymentAllocation allocation in allocations)
        {
            OrderModel order = orders.FirstOrDefault(o => o.OrderNo == allocation.OrderNo);
            if (order != null)
            {
                if (string.IsNullOrEmpty(allocation.OrderNameSnapshot))
                {
                    allocation.OrderNameSnapshot = order.ProductSummary;
                }
                RecalculateOrderPayments(order);
            }
        }
        return Task.FromResult<PaymentModel>(payment);
    }

    private static long ToMinorUnits(decimal amount)
    {
        // Rounds halves away from zero, so 12.345 becomes 1235 and -0.005 becomes -1.
        return (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
    }

    public Task<PaymentModel> GetReceiptAsync(string receiptNo)
    {
        // Returns the first receipt with that exact number, or null when none matches.
        return Task.FromResult<PaymentModel>(payments.FirstOrDefault(p => p.ReceiptNo == receiptNo));
    }
}
