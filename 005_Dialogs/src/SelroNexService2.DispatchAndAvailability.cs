/*
 * Wraps remote calls for price books, staff members, customer search, customer tags and the
 * dispatch order list, plus a throttled availability check. Each method builds a JSON request,
 * sends it through the shared helpers (SendRequestAsync, PostJsonAsync, GetJsonAsync) and turns
 * the returned token into model objects with the Parse helpers. Empty or null responses become
 * empty lists, null or zero counts rather than exceptions. The availability check shares
 * checkLock, pendingCheck, lastCheckedAt and hasChecked across concurrent callers, so one request
 * in flight serves them all.
 */
using DrareriaShared.UI;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

internal sealed partial class SelroNexService2 : ISelroNexService
{

    public async Task<PriceBook> SavePriceBookAsync(PriceBook priceBook)
    {
        // A missing id is rejected up front because the id is also part of the request path.
        if (priceBook == null || string.IsNullOrEmpty(priceBook.PriceBookId))
        {
            throw new ArgumentException(ResourceStrings.Get(-1226151282));
        }

        // The body comes from BuildPriceBookPayload serialized with the shared jsonSettings, while
        // the id is put into the path separately.
        string json = JsonConvert.SerializeObject(BuildPriceBookPayload(priceBook), Formatting.None, jsonSettings);
        JToken result = await SendRequestAsync(
            ResourceStrings.Get(-1226176374),
            string.Concat(ResourceStrings.Get(-1226172416), priceBook.PriceBookId, ResourceStrings.Get(-1226151268)),
            json,
            true,
            null,
            true);
        return ParsePriceBook(result);
    }

    public async Task<StaffMember> GetStaffMemberAsync(int staffId, bool includeDisabled)
    {
        JObject payload = new JObject
        {
            [ResourceStrings.Get(-1226172429)] = staffId,
            [ResourceStrings.Get(-1226172448)] = includeDisabled
        };
        JToken result = await PostJsonAsync(ResourceStrings.Get(-1226172653), payload);
        // Both a missing token and an explicit JSON null mean no such staff member, so the caller
        // gets null instead of a parsed empty object.
        return result == null || result.Type == JTokenType.Null ? null : ParseStaffMember2(result);
    }

    public async Task<bool> CheckAvailabilityAsync()
    {
        Task<bool> task;
        // Every read and write of the shared check state happens under checkLock, and no await
        // runs inside the lock.
        lock (checkLock)
        {
            // A check still in flight is reused, so concurrent callers await the same task instead
            // of sending parallel requests.
            if (pendingCheck != null && !pendingCheck.IsCompleted)
            {
                task = pendingCheck;
            }
            else
            {
                // A result less than 2 seconds old is returned from hasChecked without a new
                // request. For example, a call 1.5 seconds after the last check starts nothing
                // new.
                if ((DateTime.UtcNow - lastCheckedAt).TotalSeconds < 2d)
                {
                    return hasChecked;
                }

                // The timestamp is set when the check starts, not when it ends, so the 2-second
                // window counts from the request.
                lastCheckedAt = DateTime.UtcNow;
                // Volatile.Read gives a current value of retryCount even if another thread updates
                // it.
                int retries = Volatile.Read(ref retryCount);
                pendingCheck = IsCodeAllowedAsync(retries);
                task = pendingCheck;
            }
        }

        bool result = await task.ConfigureAwait(false);
        lock (checkLock)
        {
            // Each awaiting caller stores the same result, so later calls within the window read
            // it from hasChecked.
            hasChecked = result;
        }
        return result;
    }

    public async Task<List<Customer>> QuickSearchCustomersAsync(string searchText)
    {
        // A null search text is sent as an empty string, and the text is URL-escaped before it is
        // appended to the query.
        JToken result = await GetJsonAsync(
            string.Concat(ResourceStrings.Get(-1226151914), Uri.EscapeDataString(searchText ?? string.Empty)),
            false,
            null,
            false);
        if (result == null)
        {
            return new List<Customer>();
        }

        List<Customer> customers = new List<Customer>();
        // A response that is not a JSON array is treated like an empty one, so the caller gets an
        // empty list.
        JArray items = result as JArray;
        foreach (JToken item in items ?? new JArray())
        {
            customers.Add(ParseCustomer(item));
        }
        return customers;
    }

    public async Task SaveCustomerTagAsync(CustomerTag customerTag)
    {
        if (customerTag == null)
        {
            // A null tag is ignored without a request.
            return;
        }

        JObject payload = new JObject
        {
            [ResourceStrings.Get(-1226151680)] = string.IsNullOrEmpty(customerTag.TagId) ? null : customerTag.TagId,
            [ResourceStrings.Get(-1226177881)] = customerTag.Name ?? string.Empty,
            [ResourceStrings.Get(-1226178234)] = customerTag.Color ?? ResourceStrings.Get(-1226151387),
            [ResourceStrings.Get(-1226176891)] = customerTag.SortOrder,
            [ResourceStrings.Get(-1226177843)] = customerTag.IsActive,
            [ResourceStrings.Get(-1226151337)] = customerTag.IsSpecial,
            [ResourceStrings.Get(-1226176843)] = customerTag.Remark ?? string.Empty
        };
        JToken result = await PostJsonAsync(ResourceStrings.Get(-1226171786), payload);
        if (result != null)
        {
            // The id the server returns is copied back onto the caller's tag, which lets a newly
            // created tag learn its id. An empty returned id leaves the existing value unchanged.
            string tagId = (string)result[ResourceStrings.Get(-1226151680)];
            if (!string.IsNullOrEmpty(tagId))
            {
                customerTag.TagId = tagId;
            }
        }
    }

    public async Task<OrderPageResult> GetDispatchListAsync(
        string keyword,
        string customerId,
        bool includePending,
        bool includeInProgress,
        bool includeSubmitted,
        bool includeRejected,
        bool includeUnassigned,
        bool includeCompleted,
        bool includeCancelled,
        string channel,
        DateTime? fromDate,
        DateTime? toDate,
        string sortExpression,
        bool descending,
        int pageIndex,
        int pageSize)
    {
        JObject payload = new JObject
        {
            [ResourceStrings.Get(-1226177373)] = keyword ?? string.Empty,
            [ResourceStrings.Get(-1226170957)] = customerId ?? string.Empty,
            [ResourceStrings.Get(-1226170975)] = includePending,
            [ResourceStrings.Get(-1226170930)] = includeInProgress,
            [ResourceStrings.Get(-1226170886)] = includeSubmitted,
            [ResourceStrings.Get(-1226170906)] = includeRejected,
            [ResourceStrings.Get(-1226171116)] = includeUnassigned,
            [ResourceStrings.Get(-1226171133)] = includeCompleted,
            [ResourceStrings.Get(-1226171090)] = includeCancelled,
            [ResourceStrings.Get(-1226171678)] = channel ?? string.Empty,
            [ResourceStrings.Get(-1226176589)] = SelroNexDateHelper.ToUtcFrom(fromDate),
            [ResourceStrings.Get(-1226176604)] = SelroNexDateHelper.ToUtcTo(toDate),
            [ResourceStrings.Get(-1226171863)] = pageIndex,
            [ResourceStrings.Get(-1226171810)] = pageSize
        };

        // Sort fields are added only when TranslateKey yields a key. Otherwise the descending flag
        // is not sent either.
        string sortKey = TranslateKey(sortExpression);
        if (!string.IsNullOrEmpty(sortKey))
        {
            payload[ResourceStrings.Get(-1226171884)] = sortKey;
            payload[ResourceStrings.Get(-1226171849)] = descending;
        }

        JToken result = await PostJsonAsync(ResourceStrings.Get(-1226171051), payload);
        if (result == null)
        {
            // A null response becomes an empty page with TotalCount 0, and the dispatch counts
            // keep their defaults.
            return new OrderPageResult { Items = new List<OrderModel>(), TotalCount = 0 };
        }

        List<OrderModel> orders = new List<OrderModel>();
        // A missing items field gives an empty order list.
        foreach (JToken item in result[ResourceStrings.Get(-1226172088)] ?? new JArray())
        {
            orders.Add(ParseOrder(item));
        }

        JToken summary = result[ResourceStrings.Get(-1226171015)];
        OrderPageResult page = new OrderPageResult { Items = orders };
        page.TotalCount = (int)(result[ResourceStrings.Get(-1226171028)] ?? (JToken)0);
        // If the summary object is missing, summary?[...] yields null and every dispatch count
        // falls back to 0. A response with a total but no summary therefore gives its TotalCount
        // and six zero counts.
        page.DispatchPendingCount = (int)(summary?[ResourceStrings.Get(-1226171040)] ?? (JToken)0);
        page.DispatchInProgressCount = (int)(summary?[ResourceStrings.Get(-1226170734)] ?? (JToken)0);
        page.DispatchSubmittedCount = (int)(summary?[ResourceStrings.Get(-1226170752)] ?? (JToken)0);
        page.DispatchRejectedCount = (int)(summary?[ResourceStrings.Get(-1226170704)] ?? (JToken)0);
        page.DispatchUnassignedCount = (int)(summary?[ResourceStrings.Get(-1226170719)] ?? (JToken)0);
        page.DispatchPendingAdvanceCount = (int)(summary?[ResourceStrings.Get(-1226170672)] ?? (JToken)0);
        return page;
    }
}
