/*
 * Searches an icon source for a keyword and pages the results into Icons. ExecuteSearch asks the
 * source with a count of 16, keeps every returned item in a pending list and shows the first 16.
 * ExecuteLoadMore then moves the next 8 from that list. After each shown batch, its SVG thumbnails
 * are fetched with at most three requests in flight. _isLoadingMore is the shared guard that keeps
 * a search and a load-more from overlapping, and _pendingPosition marks how much of the pending
 * list is already visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LordaFen.Common;
using LordaFen.Common.Models;
using LordaFen.Services.IconSource;
using DrareriaShared.UI.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SilverUtil.Logging;

internal sealed partial class IconSearchViewModel : ViewModelBase
{
    /// <summary>
    /// Every lookup below reads Sources[0].
    /// </summary>
    private readonly IconSourceRegistry _registry;
    private string _searchText = string.Empty;
    /// <summary>
    /// Starts at MinValue so the first search always passes the 2-second throttle.
    /// </summary>
    private DateTime _lastSearch = DateTime.MinValue;
    private LoadState _loadState = LoadState.Empty;
    /// <summary>
    /// Stays set for the whole of a search or load-more, including thumbnail loading; both methods
    /// return early while it is set.
    /// </summary>
    private bool _isLoadingMore;
    private bool _hasMore;
    /// <summary>
    /// Holds every result of the current search; Icons receives them from here in batches.
    /// </summary>
    private readonly List<IconItemViewModel> _pending = new List<IconItemViewModel>();
    /// <summary>
    /// Index of the first pending item not yet in Icons; only LoadFromPending advances it, and a
    /// new search resets it.
    /// </summary>
    private int _pendingPosition;
    private readonly ObservableCollection<IconItemViewModel> _icons = new ObservableCollection<IconItemViewModel>();
    private readonly RelayCommand _searchCommand;
    private readonly RelayCommand<IconItemViewModel> _importCommand;
    private readonly RelayCommand _loadMoreCommand;

    public IconSearchViewModel()
    {
        _registry = new IconSourceRegistry();
        _registry.Register(new IconifySource());
        // 默认不搜索:图标库数据量很大,初始只保留 LoadState.Empty
        // 避免一打开模块就触发 SearchAsync
        _searchCommand = new RelayCommand(ExecuteSearch, false);
        // No CanExecute predicate is given, so these commands always report executable; the early
        // returns inside each method do the guarding.
        _importCommand = new RelayCommand<IconItemViewModel>(ExecuteImportIcon, false);
        _loadMoreCommand = new RelayCommand(ExecuteLoadMore, false);
    }

    public ObservableCollection<IconItemViewModel> Icons => _icons;

    public RelayCommand SearchCommand => _searchCommand;
    public RelayCommand<IconItemViewModel> ImportCommand => _importCommand;
    public RelayCommand LoadMoreCommand => _loadMoreCommand;

    public string SearchText
    {
        get => _searchText;
        set => Set(ref _searchText, value);
    }

    public LoadState LoadState
    {
        get => _loadState;
        set => Set(ref _loadState, value);
    }

    public bool HasMore
    {
        get => _hasMore;
        private set => Set(ref _hasMore, value);
    }

    private async void ExecuteSearch()
    {
        var keyword = (SearchText ?? string.Empty).Trim();
        // 空搜索 = 不搜索，直接返回（不清空、不请求）
        if (keyword.Length == 0) return;
        // A search while a search or load-more is still running is dropped, not queued.
        if (_isLoadingMore) return;

        var now = DateTime.Now;
        // Throttle example: a search 1500 ms after the last accepted one gets a toast and returns
        // before updating _lastSearch. The 2000 ms wait is therefore always measured from the last
        // accepted search.
        if ((now - _lastSearch).TotalMilliseconds < 2000)
        {
            ToastNotifier.ShowToast(IntPtr.Zero, "搜索太频繁,请稍后再试", true, 2500);
            return;
        }
        _lastSearch = now;
        _isLoadingMore = true;
        // 新搜索立即进入骨架屏 + 清空旧结果，保证反馈即时
        LoadState = LoadState.Loading;
        Icons.Clear();
        _pending.Clear();
        _pendingPosition = 0;
        HasMore = false;
        try
        {
            var source = _registry.Sources[0];
            // 无论中文/英文都先翻译，保证搜索稳定
            var translated = await KeywordTranslator.ResolveAsync(keyword);
            // All returned items go to pending, but only the first 16 are shown now. HasMore is
            // true only if the source returned more than 16.
            var items = await source.SearchAsync(translated, 16);
            foreach (var item in items)
            {
                _pending.Add(new IconItemViewModel(item));
            }
            var initialBatch = LoadFromPending(16);
            // LoadState is set before thumbnails load, so the list counts as loaded while images
            // are still arriving.
            LoadState = Icons.Count > 0 ? LoadState.Loaded : LoadState.Empty;
            await LoadThumbnailsForBatchAsync(source, initialBatch);
            // The rate-limit flag is checked after the whole batch, reported with one toast, then
            // reset so the next batch reports afresh.
            if (source.IsRateLimited)
            {
                ToastNotifier.ShowToast(IntPtr.Zero, App.CurrentLang.Prompt_RateLimitContent, true, 3000);
                source.ResetRateLimited();
            }
        }
        catch (Exception ex)
        {
            LocalLogger.Warn("IconsViewModel", $"Search failed: {ex.Message}");
            ToastNotifier.ShowToast(IntPtr.Zero, "搜索失败,请检查网络连接", true, 2000);
            // Any failure in translation, search or batching ends in the Empty state with a toast.
            LoadState = LoadState.Empty;
        }
        finally
        {
            _isLoadingMore = false;
        }
    }

    /// <summary>
    /// Moves up to count pending items into Icons and returns them. For example, with 20 pending at
    /// position 16, count 8 gives end = min(24, 20) = 20. That adds items 16 to 19, sets the
    /// position to 20 and sets HasMore to false.
    /// </summary>
    private List<IconItemViewModel> LoadFromPending(int count)
    {
        var batch = new List<IconItemViewModel>();
        var end = Math.Min(_pendingPosition + count, _pending.Count);
        for (var i = _pendingPosition; i < end; i++)
        {
            var row = _pending[i];
            Icons.Add(row);
            batch.Add(row);
        }
        _pendingPosition = end;
        HasMore = _pendingPosition < _pending.Count;
        return batch;
    }

    private async void ExecuteLoadMore()
    {
        // Does nothing while another load runs or once every pending item is shown.
        if (_isLoadingMore || !HasMore) return;
        _isLoadingMore = true;
        try
        {
            var source = _registry.Sources[0];
            // Load-more draws only on items the last search already fetched; its only requests are
            // for thumbnails.
            var batch = LoadFromPending(8);
            await LoadThumbnailsForBatchAsync(source, batch);
            if (source.IsRateLimited)
            {
                ToastNotifier.ShowToast(IntPtr.Zero, App.CurrentLang.Prompt_RateLimitContent, true, 3000);
                source.ResetRateLimited();
            }
        }
        catch (Exception ex)
        {
            // Unlike a failed search, this is only logged, with no toast and no change to
            // LoadState.
            LocalLogger.Warn("IconsViewModel", $"Load more failed: {ex.Message}");
        }
        finally
        {
            _isLoadingMore = false;
        }
    }

    /// <summary>
    /// One task is started per icon, but the semaphore lets at most three fetch at once. The using
    /// block disposes it only after WhenAll, when every task has released it.
    /// </summary>
    private async Task LoadThumbnailsForBatchAsync(IIconSource source, List<IconItemViewModel> batch)
    {
        if (batch.Count == 0) return;
        using (var semaphore = new SemaphoreSlim(3))
        {
            var tasks = new List<Task>();
            foreach (var icon in batch)
            {
                tasks.Add(LoadSingleThumbnailAsync(source, icon, semaphore));
            }
            await Task.WhenAll(tasks);
        }
    }

    private async Task LoadSingleThumbnailAsync(IIconSource source, IconItemViewModel icon, SemaphoreSlim semaphore)
    {
        await semaphore.WaitAsync();
        try
        {
            // The 100 ms wait happens while a slot is held, so each slot starts at most one fetch
            // per 100 ms. With three slots, at most three fetches start in any 100 ms.
            await Task.Delay(100);
            var svg = await source.GetSvgAsync(icon.Item, "444444");
            // An empty or null SVG leaves the thumbnail unset and is not logged.
            if (!string.IsNullOrEmpty(svg))
            {
                icon.LoadThumbnail(svg);
            }
        }
        catch (Exception ex)
        {
            // Per-icon failures are logged and swallowed, so one bad icon cannot fault the batch's
            // WhenAll.
            LocalLogger.Warn("IconsViewModel", $"Get svg failed for {icon.Name}: {ex.Message}");
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Fetches the icon's SVG in black, writes it to a temp file and imports it into the active
    /// document.
    /// </summary>
    private async void ExecuteImportIcon(IconItemViewModel icon)
    {
        if (icon == null || icon.Item == null) return;
        // The host handle is read once before any await and reused for every toast in this import.
        IntPtr host = CdrServiceLocator.GetCurrentHostHandle();
        try
        {
            var svg = await _registry.Sources[0].GetSvgAsync(icon.Item, "#000000");
            if (string.IsNullOrEmpty(svg))
            {
                ToastNotifier.ShowToast(host, "获取图标失败,请稍后再试", true, 2000);
                return;
            }
            // A fresh GUID in "N" form gives each import its own file name in the temp folder.
            string path = Path.Combine(Path.GetTempPath(), "icon_" + Guid.NewGuid().ToString("N") + ".svg");
            File.WriteAllText(path, svg);
            var cdr = CdrServiceLocator.Current;
            // ImportFile runs on a thread-pool thread. With no current service, imported is false
            // and the failure toast is shown.
            bool imported = cdr != null && await Task.Run(() => cdr.ImportFile(path));
            // The third argument is true only for the failure message.
            ToastNotifier.ShowToast(host, imported ? "已导入 " + icon.Name : "导入失败,请确认已打开文档", !imported, 2000);
        }
        catch (Exception ex)
        {
            LocalLogger.Warn("IconsViewModel", $"Import failed for {icon.Name}: {ex.Message}");
            ToastNotifier.ShowToast(host, "导入失败", true, 2000);
        }
    }
}
