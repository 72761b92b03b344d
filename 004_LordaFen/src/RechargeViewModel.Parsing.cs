/*
 * Turns proxy response bodies into the small private result models for order creation, status
 * queries and the goods list. TryParseJson is the shared entry point and yields a null object
 * instead of throwing on bad JSON. Each parser sets its own level of strictness: order parsing
 * throws without an id and a URL, status parsing falls back to Failure, and goods parsing throws
 * only when the body cannot be parsed. The model classes are plain holders with get and set
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

internal sealed partial class RechargeViewModel
{
    #region Parsing

    /// <summary>
    /// A blank or non-object body leaves json null, so both fields are empty and the method throws.
    /// That exception message is what LegacyWebCreateOrderAsync shows the user.
    /// </summary>
    private static OrderInfo ParseCreateOrderPayload(string responseBody)
    {
        JObject json;
        TryParseJson(responseBody, out json);
        var orderId = json?.Value<string>("order_id") ?? string.Empty;
        var paymentUrl = json?.Value<string>("payment_url") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(paymentUrl))
        {
            throw new InvalidOperationException("创建订单返回的 order_id 或 payment_url 为空");
        }

        var orderInfo = new OrderInfo();
        orderInfo.SetOrderId(orderId);
        orderInfo.SetPaymentUrl(paymentUrl);
        // A missing price gives 0, which FormatAmount shows as ¥0.00.
        orderInfo.SetPriceCents(json?.Value<int?>(StringTable.Get(-533131991)) ?? 0);
        orderInfo.Subject = json?.Value<string>(StringTable.Get(-533198439)) ?? string.Empty;
        return orderInfo;
    }

    /// <summary>
    /// A blank body or a missing returnState gives Failure, which sends ApplyResolvedPaymentStatus
    /// into its failure branch. A missing trade_status gives an empty string.
    /// </summary>
    private static PaymentResult ParseOrderStatusPayload(string responseBody)
    {
        JObject json;
        TryParseJson(responseBody, out json);
        var paymentResult = new PaymentResult();
        paymentResult.SetPaymentStatus(json?.Value<string>("returnState") ?? RechargeStatusFailure);
        paymentResult.SetTradeStatus(json?.Value<string>("trade_status") ?? string.Empty);
        return paymentResult;
    }

    /// <summary>
    /// The goods list: "goods" holds the packages, "default_goods_id" the one to preselect. A body
    /// that is no JSON object throws; a missing list gives no items.
    /// </summary>
    private static GoodsListResult ParseGoodsPayload(string responseBody)
    {
        JObject json;
        if (!TryParseJson(responseBody, out json))
        {
            throw new InvalidOperationException("商品列表返回的内容无法解析");
        }

        var result = new GoodsListResult();
        result.SetSelectedGoodsId(json.Value<string>("default_goods_id"));
        // If "goods" is missing or is not an array, the list stays empty. Array entries that are
        // not objects are skipped.
        foreach (var item in (json["goods"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            // Absent fields default to an empty string or 0, while Tag, SaveText and
            // BenefitsSummary stay null.
            result.Items.Add(new ProductInfo
            {
                Id = item.Value<string>("goods_id") ?? string.Empty,
                Subject = item.Value<string>("subject") ?? string.Empty,
                PriceCents = item.Value<int?>("price_cents") ?? 0,
                Points = item.Value<int?>("points") ?? 0,
                Tag = item.Value<string>("tag"),
                SaveText = item.Value<string>("save_text"),
                BenefitsSummary = item.Value<string>("benefits_summary")
            });
        }
        return result;
    }

    /// <summary>
    /// False, with json null, for a blank body or one that is not a JSON object.
    /// </summary>
    private static bool TryParseJson(string responseBody, out JObject json)
    {
        // JToken.Parse also accepts arrays and plain values; the as cast turns those into null.
        // Syntax errors are caught as JsonException.
        json = null;
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return false;
        }
        try
        {
            json = JToken.Parse(responseBody) as JObject;
        }
        catch (Newtonsoft.Json.JsonException)
        {
            json = null;
        }
        return json != null;
    }

    private static string FormatAmount(int priceCents)
    {
        // Dividing by 100d keeps the cents: 1990 gives ¥19.90 and 5 gives ¥0.05. The invariant
        // culture keeps the dot as the decimal separator.
        return string.Format(CultureInfo.InvariantCulture, "¥{0:0.00}", priceCents / 100d);
    }

    #endregion

    #region Models

    /// <summary>
    /// Holds the raw status strings read by ApplyResolvedPaymentStatus.
    /// </summary>
    private sealed class PaymentResult
    {
        private string _paymentStatus;
        private string _tradeStatus;

        public string GetPaymentStatus()
        {
            return _paymentStatus;
        }

        public void SetPaymentStatus(string paymentStatus)
        {
            _paymentStatus = paymentStatus;
        }

        public string GetTradeStatus()
        {
            return _tradeStatus;
        }

        public void SetTradeStatus(string tradeStatus)
        {
            _tradeStatus = tradeStatus;
        }
    }

    /// <summary>
    /// Holds the parsed packages and the server's default package id for LoadGoodsAsync.
    /// </summary>
    private sealed class GoodsListResult
    {
        private string _selectedGoodsId;
        private List<ProductInfo> _items = new List<ProductInfo>();

        public List<ProductInfo> Items
        {
            get => _items;
            set => _items = value;
        }

        public string GetSelectedGoodsId()
        {
            return _selectedGoodsId;
        }

        public void SetSelectedGoodsId(string selectedGoodsId)
        {
            _selectedGoodsId = selectedGoodsId;
        }
    }

    /// <summary>
    /// Holds the fields of a created order, filled by ParseCreateOrderPayload.
    /// </summary>
    private sealed class OrderInfo
    {
        private string _orderId;
        private int _priceCents;
        private string _subject;
        private string _paymentUrl;

        public string GetOrderId()
        {
            return _orderId;
        }

        public void SetOrderId(string orderId)
        {
            _orderId = orderId;
        }

        public int GetPriceCents()
        {
            return _priceCents;
        }

        public void SetPriceCents(int priceCents)
        {
            _priceCents = priceCents;
        }

        public string Subject
        {
            get => _subject;
            set => _subject = value;
        }

        public string GetPaymentUrl()
        {
            return _paymentUrl;
        }

        public void SetPaymentUrl(string paymentUrl)
        {
            _paymentUrl = paymentUrl;
        }
    }

    #endregion
}
