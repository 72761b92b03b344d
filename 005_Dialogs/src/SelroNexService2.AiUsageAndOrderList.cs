/*
 * Builds Newtonsoft JSON request bodies, sends them through the class's PutJsonAsync and
 * PostJsonAsync helpers, and maps the returned tokens into models. The models cover permission
 * overrides, product categories, payments, AI usage reports and orders. Every JSON key and request
 * path comes from ResourceStrings.fqv. Responses are turned into models by the shared helpers
 * ParsePaymentDetail, ParseStaffMember, ParseOrder and ReadNullableDateTime. CheckStatusAsync also
 * reads the shared retryCount field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DrareriaShared.UI;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal sealed partial class SelroNexService2 : ISelroNexService
{
	public async Task SavePermissionOverridesAsync(int targetId, List<PermissionOverride> permissions)
	{
		// A null permissions list is sent as an empty array rather than null. Each override
		// becomes an object holding its StaffId and GrantedNames.
		JObject obj = new JObject
		{
			[ResourceStrings.fqv(-1226151475)] = JArray.FromObject((permissions ?? new List<PermissionOverride>()).Select((PermissionOverride pl) => new JObject { [ResourceStrings.fqv(-1226177648)] = pl.StaffId, [ResourceStrings.fqv(-1226177640)] = pl.GrantedNames }))
		};
		// The targetId is placed into the path template with string.Format before the PUT.
		await PutJsonAsync(string.Format(ResourceStrings.fqv(-1226151427), targetId), obj);
	}

	public async Task SaveCategoryAsync(ProductCategory category)
	{
		// A null category or empty CategoryId returns without any request, so callers cannot tell
		// a skipped save from a completed one.
		if (category == null || string.IsNullOrEmpty(category.CategoryId))
		{
			return;
		}
		JObject obj = new JObject();
		// Name is left out of the body when null, while sort order and the active flag are always
		// sent.
		if (category.Name != null)
		{
			obj[ResourceStrings.fqv(-1226177881)] = category.Name;
		}
		obj[ResourceStrings.fqv(-1226176891)] = category.SortOrder;
		obj[ResourceStrings.fqv(-1226177843)] = category.IsActive;
		await PostJsonAsync(ResourceStrings.fqv(-1226172348) + category.CategoryId + ResourceStrings.fqv(-1226151268), obj);
	}

	public async Task<string> GetStringFieldAsync(string itemId)
	{
		JToken result = await PostJsonAsync(ResourceStrings.fqv(-1226177697) + itemId + ResourceStrings.fqv(-1226172581), new { });
		// A null response, or a response without this key, yields null.
		return (string)result?[ResourceStrings.fqv(-1226176727)];
	}

	public async Task<bool> CheckStatusAsync(int version)
	{
		try
		{
			// Any exception from session setup is swallowed and reported as false.
			await EnsureSessionAsync(true).ConfigureAwait(false);
		}
		catch
		{
			return false;
		}
		// True only when EnsureSessionAsync completed and retryCount no longer equals the caller's version.
		// Volatile.Read makes sure the latest value of retryCount is compared.
		return Volatile.Read(ref retryCount) != version;
	}

	public async Task<PaymentModel> GetPaymentAsync(string paymentKey, string note)
	{
		JObject obj = new JObject
		{
			[ResourceStrings.fqv(-1226151257)] = paymentKey,
			[ResourceStrings.fqv(-1226177040)] = (note ?? string.Empty)
		};
		JToken result = await PostJsonAsync(ResourceStrings.fqv(-1226151319), obj);
		// Both a missing response and a JSON null token map to a null PaymentModel.
		return (result == null || result.Type == JTokenType.Null) ? null : ParsePaymentDetail(result);
	}

	public async Task<AiUsageReport> GetAiUsageReportAsync(string month)
	{
		JObject obj = new JObject
		{
			[ResourceStrings.fqv(-1226172110)] = (month ?? string.Empty)
		};
		JToken result = await PostJsonAsync(ResourceStrings.fqv(-1226172122), obj);
		if (result == null)
		{
			// With no response, an empty report still carries the requested month.
			return new AiUsageReport
			{
				Month = month
			};
		}
		AiUsageReport aiUsageReport = new AiUsageReport
		{
			Month = ((string)result[ResourceStrings.fqv(-1226172110)] ?? month)
		};
		// A missing item list is treated as an empty array, giving a report with no items.
		foreach (JToken item in result[ResourceStrings.fqv(-1226172088)] ?? ((JToken)new JArray()))
		{
			StaffMemberBrief staffMemberBrief = ParseStaffMember(item[ResourceStrings.fqv(-1226172036)]);
			// The name and staff number fall back to the item's own fields when no staff member
			// parses. Counts default to 0 when absent, so an item without either count adds an
			// entry with UsageCount 0 and TotalPoints 0.
			aiUsageReport.Items.Add(new AiUsageItem
			{
				OperatorMemberId = staffMemberBrief?.MemberId,
				OperatorName = (staffMemberBrief?.Nickname ?? ((string)item[ResourceStrings.fqv(-1226172057)])),
				StaffNo = (staffMemberBrief?.StaffNo ?? ((string)item[ResourceStrings.fqv(-1226171756)])),
				OperatorMember = staffMemberBrief,
				UsageCount = (int)(item[ResourceStrings.fqv(-1226171770)] ?? 0),
				TotalPoints = (int)(item[ResourceStrings.fqv(-1226171723)] ?? 0)
			});
		}
		return aiUsageReport;
	}

	public async Task SendVoidRequestAsync(string resourceId, string subResourceId)
	{
		// Both ids go into the path, and the body is an empty JSON object.
		await PostJsonAsync(ResourceStrings.fqv(-1226177606) + resourceId + ResourceStrings.fqv(-1226172225) + subResourceId + ResourceStrings.fqv(-1226172275), new { });
	}

	public async Task<List<OrderModel>> GetOrdersAsync(string keyword, DateTime? fromDate, DateTime? toDate, string status, string channel)
	{
		// Only page 1 is requested, with a page size of 500. Status defaults to empty and channel
		// passes through NormalizeStatus.
		JObject obj = new JObject
		{
			[ResourceStrings.fqv(-1226176589)] = SelroNexDateHelper.ToUtcFrom(fromDate),
			[ResourceStrings.fqv(-1226176604)] = SelroNexDateHelper.ToUtcTo(toDate),
			[ResourceStrings.fqv(-1226176636)] = (status ?? string.Empty),
			[ResourceStrings.fqv(-1226173770)] = NormalizeStatus(channel),
			[ResourceStrings.fqv(-1226171884)] = ResourceStrings.fqv(-1226171897),
			[ResourceStrings.fqv(-1226171849)] = false,
			[ResourceStrings.fqv(-1226171863)] = 1,
			[ResourceStrings.fqv(-1226171810)] = 500
		};
		JToken result = await PostJsonAsync(ResourceStrings.fqv(-1226173729), obj);
		if (result == null)
		{
			return new List<OrderModel>();
		}
		List<OrderModel> list = new List<OrderModel>();
		foreach (JToken item in result[ResourceStrings.fqv(-1226172088)] ?? ((JToken)new JArray()))
		{
			OrderModel orderModel = ParseOrder(item);
			// CompletedAt is read from its own field after ParseOrder, replacing whatever
			// ParseOrder set.
			orderModel.CompletedAt = ReadNullableDateTime(item, ResourceStrings.fqv(-1226173699));
			list.Add(orderModel);
		}
		// The keyword filter runs on the client after the fetch, using exact ordinal equality on
		// OrderNo. For example, "A1" keeps only orders numbered exactly "A1", while a null or
		// empty keyword keeps all orders.
		if (!string.IsNullOrEmpty(keyword))
		{
			list = list.Where((OrderModel i) => i.OrderNo == keyword).ToList();
		}
		return list;
	}
}
