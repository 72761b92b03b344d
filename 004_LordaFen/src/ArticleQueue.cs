using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Services;
using SilverUtil.Logging;

/// <summary>
/// 文章通知队列：拉取未读数、置顶卡片与推送文章，并按顺序逐条展示
/// </summary>
internal sealed partial class ArticleQueue
{
    /// <summary>
    /// The item on display, or null when none. ShowNext shows nothing new while this is set.
    /// </summary>
    private NotificationItem _current;
    private int _unreadCount;
    private bool _hasPinnedBanner;
    private NotificationItem _pinnedBanner;
    private bool _isPolling;
    private bool _isSyncTriggered;
    private string _pendingUrl;

    /// <summary>
    /// 当前展示条目变化事件
    /// </summary>
    private event EventHandler<NotificationItem> ItemChanged;

    /// <summary>
    /// 置顶卡片可用性变化事件
    /// </summary>
    private event EventHandler<NotificationItem> PinnedBannerChanged;

    /// <summary>
    /// 未读数变化事件
    /// </summary>
    private event EventHandler<int> UnreadCountChanged;

    private readonly object _lock = new object();
    /// <summary>
    /// Keys are embedded-browser window ids, compared without case. Each callback runs at most
    /// once, because OnBrowserClosed removes it before invoking it.
    /// </summary>
    private readonly Dictionary<string, Action> _browserClosedCallbacks = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
    private Queue<NotificationItem> _queue = new Queue<NotificationItem>();

    private ArticleQueue()
    {
    }

    /// <summary>
    /// One shared instance, created on the first GetInstance call. Lazy's default mode makes that
    /// creation thread-safe.
    /// </summary>
    private static readonly Lazy<ArticleQueue> _instance = new Lazy<ArticleQueue>(() => new ArticleQueue());

    public static ArticleQueue GetInstance()
    {
        return _instance.Value;
    }

    public void AddItemChanged(EventHandler<NotificationItem> handler)
    {
        ItemChanged += handler;
    }

    public void RemoveItemChanged(EventHandler<NotificationItem> handler)
    {
        ItemChanged -= handler;
    }

    public void AddPinnedBannerChanged(EventHandler<NotificationItem> handler)
    {
        PinnedBannerChanged += handler;
    }

    public void RemovePinnedBannerChanged(EventHandler<NotificationItem> handler)
    {
        PinnedBannerChanged -= handler;
    }

    /// <summary>
    /// This overload takes an int handler and subscribes it to UnreadCountChanged. The compiler
    /// picks the overload by the handler's type.
    /// </summary>
    public void AddItemChanged(EventHandler<int> handler)
    {
        UnreadCountChanged += handler;
    }

    public void RemoveItemChanged(EventHandler<int> handler)
    {
        UnreadCountChanged -= handler;
    }

    public int GetUnreadCount()
    {
        return _unreadCount;
    }

    public bool HasPinnedBanner => _hasPinnedBanner;

    public NotificationItem GetPinnedBanner()
    {
        return _pinnedBanner;
    }

    public void SetPendingUrl(string url)
    {
        _pendingUrl = url;
    }

    public void StartPolling()
    {
        if (_isPolling)
        {
            return;
        }

        _isPolling = true;
        // Runs off the caller's thread because each fetch blocks on an HTTP call with a 30-second
        // timeout.
        Task.Run(new Action(RunInitialFetch));
    }

    public void StopPolling()
    {
        if (!_isPolling)
        {
            return;
        }

        _isPolling = false;
        // Cleared so that TriggerSync can start a sync again once polling restarts.
        _isSyncTriggered = false;
        _browserClosedCallbacks.Clear();
        lock (_lock)
        {
            _queue.Clear();
            _current = null;
        }

        // The setters raise their events only when the value differs, so listeners see each reset
        // once.
        SetUnreadCount(0);
        SetPinnedBanner(null);
    }

    public void FetchUnreadCount()
    {
        try
        {
            var response = LordaFen.AttachBridge.Services.Http.SendHttpRequest(new HttpProxyRequest
            {
                Method = StringTable.bgg(-533182930),
                Url = StringTable.bgg(-533168362)
            }, 30000);
            if (!response.Success)
            {
                return;
            }

            var data = ParseData(response.Body);
            if (data == null)
            {
                return;
            }

            // A missing or null count field reads as 0.
            var count = data.Value<int?>(StringTable.bgg(-533168138)).GetValueOrDefault();
            SetUnreadCount(count);
        }
        catch (Exception ex)
        {
            LogFailure(StringTable.bgg(-533168156) + ex.Message);
        }
    }

    public void CompleteCurrent(int articleId, bool handled)
    {
        NotificationItem item;
        // _current is cleared first, so the ShowNext call at the end can display the next item.
        lock (_lock)
        {
            item = _current;
            _current = null;
        }

        // With handled set, an item carrying a URL records it as the last URL, which makes
        // EnqueueByUrl ignore that URL afterwards. Otherwise, an item under the matching popup
        // policy is reported as skipped.
        if (item != null && handled)
        {
            if (!string.IsNullOrWhiteSpace(item.ExtraData))
            {
                JsonStringStore.SetValue(StringTable.bgg(-533172142), item.ExtraData);
            }
            else if (string.Equals(item.PopupPolicy, StringTable.bgg(-533168307), StringComparison.OrdinalIgnoreCase))
            {
                MarkAsSkipped(articleId);
            }
        }

        // ShowNext peeks without removing, so items leave the queue only here or when StopPolling
        // clears it.
        lock (_lock)
        {
            if (_queue.Count > 0)
            {
                _queue.Dequeue();
            }
        }

        ShowNext();
    }

    private void ShowNext()
    {
        NotificationItem next;
        lock (_lock)
        {
            if (_queue.Count == 0)
            {
                return;
            }

            if (_current != null)
            {
                return;
            }

            next = _queue.Peek();
        }

        // Items under this policy are stamped for the day before they are shown. FetchLatest then
        // withholds a banner whose id was stamped today.
        if (string.Equals(next.PopupPolicy, StringTable.bgg(-533168341), StringComparison.OrdinalIgnoreCase))
        {
            DailyStampStore.Stamp(next.Id);
        }

        lock (_lock)
        {
            _current = next;
        }

        LogInfo(string.Format(StringTable.bgg(-533172154), next.Id, next.Title));
        // Raised after the lock is released, so handlers run without holding _lock.
        ItemChanged?.Invoke(this, next);
    }

    public void EnqueueByUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // A URL that matches, ignoring case, the last one recorded by CompleteCurrent or
        // PlayArticle is not fetched again.
        var lastUrl = JsonStringStore.GetValue(StringTable.bgg(-533172142));
        if (string.Equals(url, lastUrl, StringComparison.OrdinalIgnoreCase))
        {
            LogInfo(StringTable.bgg(-533172218) + url + StringTable.bgg(-533171995));
            return;
        }

        try
        {
            var response = LordaFen.AttachBridge.Services.Http.SendHttpRequest(new HttpProxyRequest
            {
                Method = StringTable.bgg(-533182930),
                Url = StringTable.bgg(-533172030) + url
            }, 30000);
            if (!response.Success)
            {
                return;
            }

            // Code 40410 ends the call quietly. ParseData would also reject it, since only 10000
            // counts as success.
            if (ReadCode(response.Body) == 40410)
            {
                return;
            }

            var data = ParseData(response.Body);
            if (data == null)
            {
                return;
            }

            var articleId = data.Value<int?>("articleId").GetValueOrDefault();
            var title = data.Value<string>("articleTitle");
            var summary = data.Value<string>("squareText");
            // An id of 0 covers both a missing and a null field, so such a response queues
            // nothing.
            if (articleId == 0)
            {
                return;
            }

            LogInfo(string.Format(StringTable.bgg(-533172093), articleId, title));
            var item = new NotificationItem
            {
                Id = articleId,
                Title = title ?? StringTable.bgg(-533171873) + url,
                Summary = summary ?? StringTable.bgg(-533171910),
                PopupPolicy = StringTable.bgg(-533168307),
                IsPinned = false,
                ExtraData = url
            };
            // Placed ahead of everything already queued.
            EnqueueFirst(item);
            LogInfo(StringTable.bgg(-533171937) + url);
        }
        catch (Exception ex)
        {
            LogFailure(StringTable.bgg(-533171773) + url + StringTable.bgg(-533171781) + ex.Message);
        }
    }

    private void EnqueueFirst(NotificationItem item)
    {
        if (item == null)
        {
            return;
        }

        lock (_lock)
        {
            // Queue has no push-front, so it is rebuilt with the new item first and the rest in
            // their old order. For example, [A, B] plus X gives [X, A, B].
            var items = new List<NotificationItem> { item };
            while (_queue.Count > 0)
            {
                items.Add(_queue.Dequeue());
            }

            _queue = new Queue<NotificationItem>(items);
        }

        // When nothing is on display, the new head is shown at once. Otherwise it waits for
        // CompleteCurrent.
        if (_current == null)
        {
            ShowNext();
        }
    }

    public void FetchLatest()
    {
        try
        {
            var response = LordaFen.AttachBridge.Services.Http.SendHttpRequest(new HttpProxyRequest
            {
                Method = StringTable.bgg(-533182930),
                Url = "article/taskSquareList"
            }, 30000);
            if (!response.Success)
            {
                return;
            }

            var data = ParseData(response.Body);
            if (data == null)
            {
                return;
            }

            var tasks = data["list"] as JArray;
            // An empty or missing list clears the banner. A failed request returns earlier and
            // leaves the current banner as it is.
            if (tasks == null || tasks.Count == 0)
            {
                SetPinnedBanner(null);
                return;
            }

            // Only the first listed task can become the banner.
            var first = tasks[0];
            var item = new NotificationItem
            {
                Id = first.Value<int>("articleId"),
                Title = first.Value<string>("articleTitle"),
                Summary = first.Value<string>("squareText")
            };
            LogInfo(string.Format(StringTable.bgg(-533171598), item.Id, item.Title));
            if (DailyStampStore.WasStampedToday(item.Id))
            {
                SetPinnedBanner(null);
                return;
            }

            SetPinnedBanner(item);
        }
        catch (Exception ex)
        {
            LogFailure(StringTable.bgg(-533171643) + ex.Message);
        }
    }

    public void MarkAsRead(int articleId)
    {
        try
        {
            var body = JsonConvert.SerializeObject(new ArticleIdRequest { ArticleId = articleId });
            LordaFen.AttachBridge.Services.Http.SendHttpRequest(new HttpProxyRequest
            {
                Method = LordaFen.Bridge.HttpProxyMethods.Post,
                Url = StringTable.bgg(-533171676),
                Body = body,
                Headers = new Dictionary<string, string>
                {
                    [LordaFen.Bridge.HttpProxyHeaderNames.ContentType] = LordaFen.Bridge.HttpProxyContentTypes.Json
                }
            }, 30000);
        }
        catch (Exception ex)
        {
            LogFailure(string.Format(StringTable.bgg(-533171684), articleId, ex.Message));
        }
    }

    public void MarkAsSkipped(int articleId)
    {
        try
        {
            var body = JsonConvert.SerializeObject(new ArticleIdRequest { ArticleId = articleId });
            LordaFen.AttachBridge.Services.Http.SendHttpRequest(new HttpProxyRequest
            {
                Method = LordaFen.Bridge.HttpProxyMethods.Post,
                Url = StringTable.bgg(-533171460),
                Body = body,
                Headers = new Dictionary<string, string>
                {
                    [LordaFen.Bridge.HttpProxyHeaderNames.ContentType] = LordaFen.Bridge.HttpProxyContentTypes.Json
                }
            }, 30000);
        }
        catch (Exception ex)
        {
            LogFailure(string.Format(StringTable.bgg(-533171495), articleId, ex.Message));
        }
    }

    public void OpenFeedPage()
    {
        // The count is refreshed both on opening and again, through the close callback, after the
        // page closes.
        FetchUnreadCount();
        OpenPage(StringTable.bgg(-533171526), FetchUnreadCount);
    }

    public void OpenArticle(int articleId)
    {
        OpenPage(string.Format(StringTable.bgg(-533171539), articleId), FetchUnreadCount);
    }

    public void PlayArticle(int articleId)
    {
        NotificationItem current;
        lock (_lock)
        {
            current = _current;
        }

        // URL-sourced items record their URL and open a different page. Other items are marked
        // read and skipped before their article page opens.
        if (current != null && !string.IsNullOrWhiteSpace(current.ExtraData))
        {
            JsonStringStore.SetValue(StringTable.bgg(-533172142), current.ExtraData);
            OpenPage(string.Format(StringTable.bgg(-533171580), articleId), FetchUnreadCount);
        }
        else
        {
            MarkAsRead(articleId);
            MarkAsSkipped(articleId);
            FetchUnreadCount();
            OpenPage(string.Format(StringTable.bgg(-533171539), articleId), FetchUnreadCount);
        }

        // handled is false, so CompleteCurrent neither records nor skips again and only advances
        // the queue.
        CompleteCurrent(articleId, false);
    }

    public void TriggerSync()
    {
        if (!_isPolling)
        {
            return;
        }

        // Only one sync runs per polling session, because only StopPolling clears this flag.
        if (_isSyncTriggered)
        {
            return;
        }

        _isSyncTriggered = true;
        Task.Run(new Action(RunSync));
    }

    private void SetUnreadCount(int count)
    {
        if (_unreadCount == count)
        {
            return;
        }

        _unreadCount = count;
        UnreadCountChanged?.Invoke(this, count);
    }

    private void SetPinnedBanner(NotificationItem item)
    {
        var hasBanner = item != null;
        // Fires only when the banner reference changes. Passing the same item object again raises
        // nothing.
        if (_hasPinnedBanner == hasBanner && ReferenceEquals(_pinnedBanner, item))
        {
            return;
        }

        _hasPinnedBanner = hasBanner;
        _pinnedBanner = item;
        PinnedBannerChanged?.Invoke(this, item);
    }

    private void OpenPage(string url, Action onClosed)
    {
        var result = WebPageOpener.Open(new WebPageOpenRequest
        {
            Url = url,
            ShowNavigationButtons = true,
            AppendToken = true,
            TokenQueryKey = StringTable.bgg(-533171357)
        });
        // A close callback is stored only when there is an embedded-browser window id to match in
        // OnBrowserClosed. Pages opened another way get no callback.
        if (result.Success && result.UsedPath == WebPageOpenPath.InternalBrowser && !string.IsNullOrWhiteSpace(result.BrowserWindowId))
        {
            _browserClosedCallbacks[result.BrowserWindowId] = onClosed;
        }
    }

    private void OnBrowserClosed(object sender, BrowserClosedEventArgs e)
    {
        if (e == null || string.IsNullOrWhiteSpace(e.BrowserWindowId))
        {
            return;
        }

        if (_browserClosedCallbacks.TryGetValue(e.BrowserWindowId, out var callback))
        {
            _browserClosedCallbacks.Remove(e.BrowserWindowId);
            callback?.Invoke();
        }
    }

    private static int ReadCode(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            // 0 stands for an empty or unparseable body, and it never matches 40410.
            return 0;
        }

        try
        {
            return JObject.Parse(body).Value<int?>("code").GetValueOrDefault();
        }
        catch (JsonReaderException)
        {
            return 0;
        }
    }

    private static JObject ParseData(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        JObject root;
        try
        {
            root = JObject.Parse(body);
        }
        catch (JsonReaderException)
        {
            return null;
        }

        var code = root.Value<int?>("code").GetValueOrDefault();
        var success = root.Value<bool?>("success");
        // Success needs code 10000. An explicit success field must also be true, and when it is
        // absent the code alone decides. A data value that is missing or not an object yields
        // null.
        if (!(success ?? code == 10000) || code != 10000)
        {
            return null;
        }

        return root["data"] as JObject;
    }

    private static void LogInfo(string message)
    {
        try
        {
            // Logging failures are swallowed, so a broken log never interrupts queue work.
            LocalLogger.Write(StringTable.bgg(-533171374), message, SilverUtil.Logging.LogLevel.Info, string.Empty, 0);
        }
        catch
        {
        }
    }

    private static void LogFailure(string message)
    {
        try
        {
            LocalLogger.Write(StringTable.bgg(-533171374), message, SilverUtil.Logging.LogLevel.Info, string.Empty, 0);
        }
        catch
        {
        }
    }

    private void RunInitialFetch()
    {
        FetchLatest();
        FetchUnreadCount();
    }

    /// <summary>Reads the newest announcement and the unread count again.</summary>
    private void FetchNotifications()
    {
        FetchLatest();
        FetchUnreadCount();
    }

    private void RunSync()
    {
        // A pending URL is queued first, before the notifications are fetched.
        if (!string.IsNullOrWhiteSpace(_pendingUrl))
        {
            EnqueueByUrl(_pendingUrl);
        }

        FetchNotifications();
    }
}
