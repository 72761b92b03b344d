/*
 * Talks to a cloud API through an injected HTTP client and keeps session values (token, shop code,
 * customer id) plus cached load and check tasks that other calls reuse. A session provider's
 * change event clears all of that cached state as soon as no session is active. Every response
 * goes through ParseResponse, which reads the JSON envelope's code and returns the data node,
 * returns null for an allowed code, or throws. Orders are turned into a JSON body with decimal
 * amounts converted to integer cents. Toasts go through the host window when a handle is found and
 * otherwise fall back to a MessageBox on the WPF dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Threading;
using LordaFen;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Services;
using LordaFen.Views;
using DrareriaShared.UI;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Prism.Regions;
using SilverUtil.Configuration;

/// <summary>
/// SelroNex API 服务实现。
/// </summary>
internal sealed partial class SelroNexService2 : ISelroNexService
{
    #region 字段

    /// <summary>
    /// Required: the constructor throws ArgumentNullException when it is null.
    /// </summary>
    private readonly IDrareriaHttpClient httpClient;
    /// <summary>
    /// May be null; in that case nothing subscribes to session changes, so the cached session
    /// values are never cleared by an event.
    /// </summary>
    private readonly IDrareriaSessionProvider sessionProvider;

    /// <summary>
    /// A separate client owned by this instance, with cookies kept between its requests and a
    /// 30-second timeout; it is independent of the injected httpClient.
    /// </summary>
    private readonly System.Net.Http.HttpClient http;

    /// <summary>
    /// Volatile, so a thread reading these values without a lock still sees the latest write,
    /// including the nulls OnSessionChanged stores.
    /// </summary>
    private volatile string cachedToken;          // 缓存的 Token
    private volatile string cachedShopCode;
    private volatile bool sessionReady;

    /// <summary>
    /// Backing delegate for status listeners, changed only through the lock-free loops in
    /// AddStatusChanged and RemoveStatusChanged.
    /// </summary>
    private EventHandler<StoreSelectionEventArgs> statusChanged;

    /// <summary>
    /// Guarded by cacheLock; OnSessionChanged drops the task under that lock so the next load
    /// starts fresh.
    /// </summary>
    private Task cachedLoadTask;
    /// <summary>
    /// These fields are guarded by checkLock; clearing them together makes the next check behave as
    /// if no check had ever run.
    /// </summary>
    private Task<bool> pendingCheck;
    private DateTime lastCheckedAt;
    private bool hasChecked;
    private int retryCount;
    private volatile string cachedCustomerId;
    private volatile List<PaymentMethod> cachedPaymentMethods;
    private Action<string> statusCallback;

    /// <summary>
    /// Keys are compared with the ordinal comparer, so names differing only in case are separate
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> storeNames = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
    private readonly object cacheLock = new object();
    private readonly object checkLock = new object();

    #endregion

    #region 构造函数

    public SelroNexService2(IDrareriaHttpClient httpClient, IDrareriaSessionProvider sessionProvider)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.sessionProvider = sessionProvider;

        http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler
        {
            UseCookies = true
        })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        if (this.sessionProvider != null)
        {
            // Subscribing here is what lets loss of the session wipe the cached token, shop code
            // and tasks.
            this.sessionProvider.SessionChanged += OnSessionChanged;
        }
    }

    #endregion

    #region Session 生命周期

    private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore
    };

    /// <summary>
    /// Shaped for ParseResponse's allowedCodes argument: a response whose code is listed there
    /// yields null instead of an exception.
    /// </summary>
    private static readonly int[] errorCodeList = { 40201 };

    /// <summary>
    /// Reads the volatile field directly; the result is null before a session is set up or after
    /// OnSessionChanged has cleared it.
    /// </summary>
    internal string GetToken()
    {
        return cachedToken;
    }

    internal string GetShopCode()
    {
        return cachedShopCode;
    }

    internal bool IsSessionReady()
    {
        return sessionReady;
    }

    internal void AddStatusChanged(EventHandler<StoreSelectionEventArgs> handler)
    {
        // Lock-free add: combine against a snapshot and publish only if the field still holds that
        // snapshot; if another thread changed it first, CompareExchange returns the newer value
        // and the loop retries on top of it.
        EventHandler<StoreSelectionEventArgs> snapshot = statusChanged;
        EventHandler<StoreSelectionEventArgs> current;
        do
        {
            current = snapshot;
            EventHandler<StoreSelectionEventArgs> updated = (EventHandler<StoreSelectionEventArgs>)Delegate.Combine(current, handler);
            snapshot = Interlocked.CompareExchange(ref statusChanged, updated, current);
        }
        while (!ReferenceEquals(snapshot, current));
    }

    /// <summary>
    /// Same compare-and-swap loop as AddStatusChanged; Delegate.Remove drops the last matching
    /// occurrence and leaves the list unchanged when the handler is absent.
    /// </summary>
    internal void RemoveStatusChanged(EventHandler<StoreSelectionEventArgs> handler)
    {
        EventHandler<StoreSelectionEventArgs> snapshot = statusChanged;
        EventHandler<StoreSelectionEventArgs> current;
        do
        {
            current = snapshot;
            EventHandler<StoreSelectionEventArgs> updated = (EventHandler<StoreSelectionEventArgs>)Delegate.Remove(current, handler);
            snapshot = Interlocked.CompareExchange(ref statusChanged, updated, current);
        }
        while (!ReferenceEquals(snapshot, current));
    }

    /// <summary>
    /// 会话级状态保护。
    /// 宿主在切环境 / 登出 / 用户切换时发布 <see cref="IDrareriaSessionProvider.SessionChanged"/>，
    /// 没有活动会话时立即清空 token / 店铺码以及缓存。
    /// </summary>
    private void OnSessionChanged(object sender, EventArgs e)
    {
        // A switch to another active session keeps the cached values; clearing happens only when
        // no session remains.
        if (sessionProvider != null && sessionProvider.HasActiveSession)
        {
            return;
        }

        cachedToken = null;
        cachedShopCode = null;
        sessionReady = false;
        cachedCustomerId = null;

        // The task fields are reset under the same locks their users take, so a reader inside the
        // lock sees either the old task or null, never a partial reset.
        lock (cacheLock)
        {
            cachedLoadTask = null;
        }

        lock (checkLock)
        {
            pendingCheck = null;
            lastCheckedAt = default(DateTime);
            hasChecked = false;
        }
    }

    /// <summary>
    /// A value is usable only when it is non-empty and does not start with the fixed prefix; the
    /// prefix match ignores case.
    /// </summary>
    private static bool IsUsableValue(string value)
    {
        return !string.IsNullOrEmpty(value)
            && !value.StartsWith(ResourceStrings.fqv(-1226176757), StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region 通用请求

    /// <summary>
    /// Checks run in a fixed order: a null response, then a failed transport, then JSON that is not
    /// an object, then the envelope code. Codes 20001 and 40207 are tested before allowedCodes, so
    /// listing them there cannot suppress them. Any code other than 10000 becomes a CodedException
    /// carrying the code.
    /// </summary>
    private static JToken ParseResponse(HttpProxyResponse response, string operation, int[] allowedCodes)
    {
        if (response == null)
        {
            throw new Exception(ResourceStrings.fqv(-1226151037) + operation + ResourceStrings.fqv(-1226150992));
        }

        if (!response.Success)
        {
            // The detail falls back from the error message to the raw body and then to fixed text,
            // so the thrown message always names the operation, the status code and some detail.
            string detail = !string.IsNullOrEmpty(response.ErrorMessage)
                ? response.ErrorMessage
                : !string.IsNullOrEmpty(response.Body) ? response.Body : ResourceStrings.fqv(-1226150961);
            throw new Exception(string.Format(ResourceStrings.fqv(-1226150976), operation, response.StatusCode, detail));
        }

        JObject root;
        try
        {
            root = JObject.Parse(response.Body);
        }
        catch (Exception ex)
        {
            throw new Exception(ResourceStrings.fqv(-1226151163) + operation + ResourceStrings.fqv(-1226151122) + ex.Message);
        }

        int code = (int)root[ResourceStrings.fqv(-1226164381)];
        if (code == 20001)
        {
            throw new UnauthorizedAccessException(ResourceStrings.fqv(-1226178444));
        }

        if (code == 40207)
        {
            // The ?? fallback keeps the exception message non-null when the envelope has no
            // message field.
            string message = (string)root[ResourceStrings.fqv(-1226151135)] ?? ResourceStrings.fqv(-1226151081);
            throw new Exception(message ?? string.Empty);
        }

        if (allowedCodes != null && Array.IndexOf(allowedCodes, code) >= 0)
        {
            return null;
        }

        if (code != 10000)
        {
            throw new CodedException(code, (string)root[ResourceStrings.fqv(-1226151135)] ?? ResourceStrings.fqv(-1226178072));
        }

        return root[ResourceStrings.fqv(-1226151058)];
    }

    /// <summary>
    /// Returns default(DateTime) when the token is null, the key is missing or empty, or the text
    /// does not parse. RoundtripKind keeps a trailing Z as Utc before ToLocalTime shifts it; text
    /// without a zone is Unspecified, and ToLocalTime treats that as UTC too.
    /// </summary>
    private static DateTime ReadDateTime(JToken token, string key)
    {
        string text = token != null ? token[key]?.ToString() : null;
        if (string.IsNullOrEmpty(text))
        {
            return default(DateTime);
        }

        DateTime parsed;
        if (DateTime.TryParse(text, null, DateTimeStyles.RoundtripKind, out parsed))
        {
            return parsed.ToLocalTime();
        }

        return default(DateTime);
    }

    /// <summary>
    /// Same parsing as ReadDateTime, but it returns null instead of default(DateTime), so callers
    /// can tell an absent value from a real one.
    /// </summary>
    private static DateTime? ReadNullableDateTime(JToken token, string key)
    {
        string text = token != null ? token[key]?.ToString() : null;
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        DateTime parsed;
        if (DateTime.TryParse(text, null, DateTimeStyles.RoundtripKind, out parsed))
        {
            return parsed.ToLocalTime();
        }

        return null;
    }

    /// <summary>
    /// The result can exceed maxLength because the suffix is added after cutting: with maxLength 5,
    /// "abcdefgh" becomes "abcde" followed by the suffix. Null gives fixed text instead of
    /// throwing.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        if (text == null)
        {
            return ResourceStrings.fqv(-1226150758);
        }

        if (text.Length > maxLength)
        {
            return text.Substring(0, maxLength) + ResourceStrings.fqv(-1226151069);
        }

        return text;
    }

    /// <summary>
    /// Tries one key and falls back to a second. No path gives an empty string, a path with the
    /// matching prefix is returned unchanged, and any other path is wrapped in the fixed prefix and
    /// suffix and handed to DrareriaEnvironment.Combine.
    /// </summary>
    private static string BuildImageUrl(JToken token)
    {
        string path = (string)token[ResourceStrings.fqv(-1226150771)];
        if (string.IsNullOrEmpty(path))
        {
            path = (string)token[ResourceStrings.fqv(-1226176682)];
        }

        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        if (path.StartsWith(ResourceStrings.fqv(-1226150723), StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        return DrareriaEnvironment.Combine(ResourceStrings.fqv(-1226150734) + path + ResourceStrings.fqv(-1226150689));
    }

    #endregion

    #region Toast 通知

    /// <summary>
    /// 优先通过宿主通道弹 Toast；取不到宿主窗口时退到 MessageBox。
    /// </summary>
    private static IntPtr GetHostWindowHandle()
    {
        // Any exception while looking up the host yields IntPtr.Zero, which sends ShowToast down
        // the MessageBox path.
        try
        {
            if (CoraToolBoxView.Current == null)
            {
                return IntPtr.Zero;
            }

            return CdrServiceLocator.GetCurrentHostHandle();
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// A non-zero handle shows the toast through the bridge and returns. Otherwise
    /// Dispatcher.Invoke blocks the caller until the modal MessageBox closes. With no Application
    /// or dispatcher, the message is dropped without notice.
    /// </summary>
    private static void ShowToast(string message, IntPtr ctbHandle)
    {
        string text = message;
        if (ctbHandle != IntPtr.Zero)
        {
            LordaFen.AttachBridge.ShowToast(ctbHandle, text, true, 3500);
            return;
        }

        Application app = Application.Current;
        if (app == null)
        {
            return;
        }

        Dispatcher dispatcher = app.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        dispatcher.Invoke(() => MessageBox.Show(text));
    }

    #endregion

    #region 订单 API

    /// <summary>
    /// Missing strings become empty text, and status, urgency and deliveryType fall back to
    /// "confirming", "normal" and "pickup". Contact, address and deadline keys are added only when
    /// present. orderMode is sent only for an order with no OrderNo yet.
    /// </summary>
    private static JObject BuildOrderPayload(OrderModel order)
    {
        JObject body = new JObject
        {
            ["customerId"] = order.CustomerId ?? string.Empty,
            ["orderName"] = order.OrderName ?? string.Empty,
            ["status"] = order.Status ?? "confirming",
            ["invoiced"] = order.Invoiced,
            ["urgency"] = order.Urgency ?? "normal",
            ["orderAmount"] = AmountToCents(order.TotalAmount),
            ["discountAmount"] = AmountToCents(order.DiscountAmount),
            ["depositAmount"] = AmountToNullableCents(order.DepositAmount),
            ["deliveryType"] = order.DeliveryType ?? "pickup",
            ["remark"] = order.Remark ?? string.Empty
        };
        if (order.ContactPhone != null) body["contactPhone"] = order.ContactPhone;
        if (order.ContactPhoneId.HasValue) body["contactNameid"] = order.ContactPhoneId;
        if (order.DeliveryAddress != null) body["deliveryAddr"] = order.DeliveryAddress;
        if (order.DeliveryDeadline.HasValue) body["deliveryDate"] = SelroNexDateHelper.ToUtcZ(order.DeliveryDeadline);
        if (string.IsNullOrEmpty(order.OrderNo) && order.OrderMode != null)
        {
            body["orderMode"] = order.OrderMode;
        }

        JArray linesArr = new JArray();
        if (order.Lines != null)
        {
            foreach (OrderLineModel line in order.Lines)
            {
                // Product and material text each go under two keys with the same fallback chain,
                // so both keys always carry equal values; prices are sent as cents.
                JObject lineObj = new JObject
                {
                    ["productId"] = line.ProductId ?? string.Empty,
                    ["product_name"] = line.ProductName ?? line.ProductType ?? string.Empty,
                    ["productType"] = line.ProductName ?? line.ProductType ?? string.Empty,
                    ["cap_name"] = line.MaterialId ?? string.Empty,
                    ["cap_width"] = line.MaterialName ?? line.Material ?? string.Empty,
                    ["capWidth"] = line.MaterialName ?? line.Material ?? string.Empty,
                    ["capHeight"] = line.Width,
                    ["outsource_type"] = line.Height,
                    ["numUnit"] = line.Unit ?? ResourceStrings.fqv(-1226151701),
                    ["prod_numbers"] = line.Quantity,
                    ["price"] = AmountToCents(line.UnitPrice),
                    ["totalMoney"] = AmountToCents(line.Amount),
                    ["remark"] = line.Remark ?? string.Empty
                };
                if (!string.IsNullOrEmpty(line.LineId))
                {
                    lineObj[ResourceStrings.fqv(-1226150433)] = line.LineId;
                }
                // The mark of the design a line came from, under the key ParseOrderLine reads it.
                if (!string.IsNullOrEmpty(line.MarkGuid))
                {
                    lineObj[ResourceStrings.fqv(-1226150110)] = line.MarkGuid;
                }
                // An explicit image path wins; the copyProductImage flag is set only when no path
                // is given and a product id exists.
                if (!string.IsNullOrEmpty(line.ImagePath))
                {
                    lineObj["imagePath"] = line.ImagePath;
                }
                else if (line.CopyProductImage && !string.IsNullOrEmpty(line.ProductId))
                {
                    lineObj["copyProductImage"] = true;
                }
                // The attachment key is written whenever the line has an id or an attachment; with
                // an id but no attachment it is sent as an explicit JSON null rather than left
                // out.
                if (!string.IsNullOrEmpty(line.LineId) || !string.IsNullOrEmpty(line.LinkedAttachmentId))
                {
                    lineObj[ResourceStrings.fqv(-1226177419)] = string.IsNullOrEmpty(line.LinkedAttachmentId)
                        ? (JToken)JValue.CreateNull()
                        : line.LinkedAttachmentId;
                }

                linesArr.Add(lineObj);
            }
        }
        // When Lines is null or empty, the lines key is left out of the body entirely.
        if (linesArr.Count > 0)
        {
            body[ResourceStrings.fqv(-1226151710)] = linesArr;
        }

        return body;
    }

    #endregion

    #region DTO -> Model 映射

    #region 金额换算（云端整数分 ↔ 前端 decimal 元）

    // 云端金额字段用整数（分），前端按"元"运算、decimal 精度，所以每一处 DTO 边界
    // 都要 ÷100 / ×100 互换。Math.Round 使用 AwayFromZero 舍入。
    private static decimal CentsToAmount(long fen) { return (decimal)fen / 100m; }
    private static decimal? CentsToAmount(long? fen) { return fen.HasValue ? (decimal?)((decimal)fen.Value / 100m) : null; }
    /// <summary>
    /// Rounds away from zero at the half-cent: 12.345 becomes 1234.5 and then 1235, and -0.005
    /// becomes -1; CentsToAmount(1235) gives 12.35 back. Casting a decimal outside long's range
    /// throws OverflowException.
    /// </summary>
    private static long AmountToCents(decimal yuan) { return (long)Math.Round(yuan * 100m, MidpointRounding.AwayFromZero); }
    private static long? AmountToNullableCents(decimal? yuan) { return yuan.HasValue ? (long?)AmountToCents(yuan.Value) : null; }

    #endregion

    #endregion
}
