/*
 * Wraps several remote calls for the service, each built the same way: put together a path or JSON
 * body from resource-string keys, send it through PostJsonAsync, and turn the JSON reply into a
 * model. A null reply counts as failure: orders and categories come back null, a customer save
 * returns false, and a log query returns an empty page. The shared state is limited to the posting
 * and parsing helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrareriaShared.UI;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using SilverUtil;

internal sealed partial class SelroNexService2 : ISelroNexService
{

	public async Task<OrderModel> GetOrderAsync(string orderNo)
	{
		// The order number sits between two resource strings to form the request path, and the
		// body is an empty object.
		JToken val = await PostJsonAsync(string.Concat(ResourceStrings.fqv(-1226177697), orderNo, ResourceStrings.fqv(-1226151662)), new { });
		if (val == null)
		{
			return null;
		}
		return ParseOrderDetail(val);
	}

	public async Task<string> GetStringFieldAsync(string customerId, int index)
	{
		// The null-conditional index gives null for a null reply instead of throwing.
		return (string)(await PostJsonAsync(string.Format(ResourceStrings.fqv(-1226172601), customerId, index), new { }))?[ResourceStrings.fqv(-1226177583)];
	}

	public async Task<bool> SaveCustomerAsync(string code, string name, string contact)
	{
		JObject value = new JObject
		{
			[ResourceStrings.fqv(-1226151257)] = code,
			[ResourceStrings.fqv(-1226177157)] = (name ?? string.Empty),
			[ResourceStrings.fqv(-1226172889)] = (contact ?? string.Empty)
		};
		// Success means only that a reply came back; its contents are never checked.
		return (object)(await PostJsonAsync(ResourceStrings.fqv(-1226151209), value)) != null;
	}

	public async Task<ProductCategory> CreateProductCategoryAsync(ProductCategory category)
	{
		if (category == null)
		{
			return null;
		}
		JObject val = new JObject
		{
			[ResourceStrings.fqv(-1226177881)] = ((category.Name != null) ? category.Name : string.Empty),
			[ResourceStrings.fqv(-1226176891)] = category.SortOrder
		};
		JToken val2 = await PostJsonAsync(ResourceStrings.fqv(-1226176982), val);
		if (val2 == null)
		{
			return null;
		}
		// The caller's own category object is updated with the new id and returned, not a copy.
		category.CategoryId = (string)val2[(object)ResourceStrings.fqv(-1226176951)];
		return category;
	}

	public async Task<OperationLogPageResult> GetOperationLogPageAsync(DateTime? fromDate = null, DateTime? toDate = null, string userName = null, int? module = null, LogLevel? logLevel = null, string keyword = null, string source = null, int pageIndex = 1, int pageSize = 50)
	{
		JObject val = new JObject
		{
			[ResourceStrings.fqv(-1226176589)] = SelroNexDateHelper.ToUtcFrom(fromDate),
			[ResourceStrings.fqv(-1226176604)] = SelroNexDateHelper.ToUtcTo(toDate),
			[ResourceStrings.fqv(-1226170477)] = (userName ?? string.Empty),
			[ResourceStrings.fqv(-1226170494)] = module,
			[ResourceStrings.fqv(-1226170453)] = ((!logLevel.HasValue) ? string.Empty : GetLogLevelLabel(logLevel.Value)),
			[ResourceStrings.fqv(-1226164432)] = (keyword ?? string.Empty),
			[ResourceStrings.fqv(-1226171678)] = (source ?? string.Empty),
			[ResourceStrings.fqv(-1226171863)] = pageIndex,
			[ResourceStrings.fqv(-1226171810)] = pageSize
		};
		JToken val2 = await PostJsonAsync(ResourceStrings.fqv(-1226170401), val);
		if (val2 == null)
		{
			return new OperationLogPageResult
			{
				Items = new List<OperationLogEntry>(),
				TotalCount = 0
			};
		}
		List<OperationLogEntry> list = new List<OperationLogEntry>();
		// A missing item array is swapped for an empty JArray, so the loop simply runs zero times.
		foreach (JToken item in val2[(object)ResourceStrings.fqv(-1226172088)] ?? new JArray())
		{
			list.Add(ParseOperationLog(item));
		}
		return new OperationLogPageResult
		{
			Items = list,
			TotalCount = (int)(val2[(object)ResourceStrings.fqv(-1226171028)] ?? ((JToken)0))
		};
	}
}
