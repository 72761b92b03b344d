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
	public async Task<PaymentModel> RecordReceiptAsync(PaymentModel payment)
	{
		if (payment == null)
		{
			return null;
		}
		List<PaymentAllocation> list = payment.Allocations ?? new List<PaymentAllocation>();
		// A null allocation list counts as empty, and a payment with no allocations is never
		// posted.
		if (list.Count == 0)
		{
			return null;
		}
		JObject obj = new JObject
		{
			[ResourceStrings.fqv(-1226176636)] = ((payment.CustomerId != null) ? payment.CustomerId : string.Empty),
			[ResourceStrings.fqv(-1226178269)] = JToken.FromObject((object)(payment.Method ?? ResourceStrings.fqv(-1226172874))),
			[ResourceStrings.fqv(-1226174309)] = AmountToCents(payment.TotalAmount),
			[ResourceStrings.fqv(-1226172889)] = (payment.VoucherPath ?? string.Empty),
			[ResourceStrings.fqv(-1226177157)] = (payment.Note ?? string.Empty)
		};
		JArray value = new JArray();
		foreach (PaymentAllocation item in list)
		{
			value.Add(new JObject
			{
				[ResourceStrings.fqv(-1226177026)] = ((item.OrderNo != null) ? item.OrderNo : string.Empty),
				[ResourceStrings.fqv(-1226178218)] = AmountToCents(item.Amount)
			});
		}
		obj[ResourceStrings.fqv(-1226172846)] = value;
		JToken val = await PostJsonAsync(ResourceStrings.fqv(-1226172864), obj);
		// Both a missing response and a JSON null response give null.
		if (val == null || val.Type == JTokenType.Null)
		{
			return null;
		}
		return ParsePaymentDetail(val);
	}

	public async Task<OrderModel> GetOrderAsync(string orderNo)
	{
		JToken val = await PostJsonAsync(string.Concat(ResourceStrings.fqv(-1226177697), orderNo, ResourceStrings.fqv(-1226151662)), new { });
		if (val == null)
		{
			return null;
		}
		return ParseOrderDetail(val);
	}

	public async Task<string> RevealPhoneAsync(string customerId, int index)
	{
		// A null response yields null through the null-conditional. Otherwise the field is cast to
		// string.
		return (string)(await PostJsonAsync(string.Format(ResourceStrings.fqv(-1226172601), customerId, index), new { }))?[ResourceStrings.fqv(-1226177583)];
	}

	public async Task<bool> UpdateReceiptMetaAsync(string code, string name, string contact)
	{
		JObject value = new JObject
		{
			[ResourceStrings.fqv(-1226151257)] = code,
			[ResourceStrings.fqv(-1226177157)] = (name ?? string.Empty),
			[ResourceStrings.fqv(-1226172889)] = (contact ?? string.Empty)
		};
		// Success means only that a non-null response came back. The response body is not
		// inspected.
		return (object)(await PostJsonAsync(ResourceStrings.fqv(-1226151209), value)) != null;
	}

	public async Task DeleteProductCategoryAsync(string tag)
	{
		// A null or empty tag returns without sending a request.
		if (string.IsNullOrEmpty(tag))
		{
			return;
		}
		await PostJsonAsync(string.Concat(ResourceStrings.fqv(-1226172348), tag, ResourceStrings.fqv(-1226172275)), new { });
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
		// The id is written onto the caller's instance, and that same instance is returned.
		category.CategoryId = (string)val2[(object)ResourceStrings.fqv(-1226176951)];
		return category;
	}

	public async Task<List<CustomerTag>> GetCustomerTagsAsync()
	{
		JToken val = await GetJsonAsync(ResourceStrings.fqv(-1226171786), false, null, false);
		if (val == null)
		{
			// A null response gives an empty list, never null. A non-array response is also read
			// as empty.
			return new List<CustomerTag>();
		}
		List<CustomerTag> list = new List<CustomerTag>();
		JArray val2 = val as JArray;
		foreach (JToken item in (val2 != null) ? val2 : new JArray())
		{
			list.Add(ParseCustomerTag(item));
		}
		return list;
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
			[ResourceStrings.fqv(-1226164432)] = string.Empty,
			[ResourceStrings.fqv(-1226171678)] = (source ?? string.Empty),
			[ResourceStrings.fqv(-1226171863)] = pageIndex,
			[ResourceStrings.fqv(-1226171810)] = pageSize
		};
		JToken val2 = await PostJsonAsync(ResourceStrings.fqv(-1226170401), val);
		// A null response gives an empty page with a total of zero instead of null.
		if (val2 == null)
		{
			return new OperationLogPageResult
			{
				Items = new List<OperationLogEntry>(),
				TotalCount = 0
			};
		}
		List<OperationLogEntry> list = new List<OperationLogEntry>();
		// A missing items field is read as an empty array.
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
