/*
 * Drives the history-and-favorites side panel of the AI image tool view model by wiring its
 * commands, its sorted and filtered collection views, and its paging state. History entries come
 * from the local file store. The favorites list is fetched one page at a time from a remote
 * endpoint on a background task, then swapped into the bound collection on the UI thread. The
 * isRefreshingFavorites flag is shared by LoadHistoryEntriesFromDatabase, SetFavoritesLoading and
 * the favorite pager predicates; it drops overlapping fetches and disables paging while one runs.
 * CreateCommands builds the commands and views and starts the first loads, so the command
 * properties return null until it has run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LordaFen.Common.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LordaFen.ViewModels
{
    public partial class AiImageToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Order matters here. Commands are created first, then each view gets its sort and filter,
        /// and only then do RefreshProviderOptions, LoadFavoritesFile and
        /// LoadHistoryEntriesFromDatabase fill the source collections. IsFavoritesViewSelected is
        /// set last, after the first favorite fetch has been started.
        /// </summary>
        private void CreateCommands()
        {
            // Each entry-based command uses the predicate e != null, so a binding with no
            // CommandParameter leaves its button disabled instead of calling the handler with
            // null.
            applyHistoryEntryCommand = new RelayCommand<AiImageHistoryEntryVm>(ReuseHistoryEntry, e => e != null);
            regenerateHistoryEntryCommand = new RelayCommand<AiImageHistoryEntryVm>(RegenerateHistoryEntry, e => e != null);
            toggleFavoriteFromHistoryCommand = new RelayCommand<AiImageHistoryEntryVm>(ToggleFavoriteFromHistory, e => e != null);
            saveFavoriteFromHistoryCommand = new RelayCommand<AiImageHistoryEntryVm>(SaveFavoriteDraftName, e => e != null);
            cancelFavoriteNamingFromHistoryCommand = new RelayCommand<AiImageHistoryEntryVm>(CancelFavoriteNamingFromHistory, e => e != null);
            deleteHistoryEntryCommand = new RelayCommand<AiImageHistoryEntryVm>(DeleteHistoryEntry, e => e != null);
            // Clear-all has no CanExecute predicate, so it is always enabled and goes through
            // ConfirmClearHistory.
            clearAllHistoryAndFavoritesCommand = new RelayCommand(ConfirmClearHistory);

            applyFavoriteCommand = new RelayCommand<AiImageFavoriteEntryVm>(ReuseFavoriteEntry, e => e != null);
            regenerateFavoriteCommand = new RelayCommand<AiImageFavoriteEntryVm>(RegenerateFavoriteEntry, e => e != null);
            beginRenameFavoriteCommand = new RelayCommand<AiImageFavoriteEntryVm>(BeginFavoriteRename, e => e != null);
            saveRenameFavoriteCommand = new RelayCommand<AiImageFavoriteEntryVm>(CommitFavoriteRename, e => e != null);
            cancelRenameFavoriteCommand = new RelayCommand<AiImageFavoriteEntryVm>(CancelFavoriteRename, e => e != null);
            removeFavoriteCommand = new RelayCommand<AiImageFavoriteEntryVm>(DeleteFavoriteEntry, e => e != null);

            // SetFavoritesLoading and the favorite paging setters call RaiseCanExecuteChanged on
            // the favorite pager commands, so those buttons re-evaluate after a fetch starts or
            // ends.
            historyPrevPageCommand = new RelayCommand(GoToPreviousHistoryPage, CanGoToPreviousHistoryPage);
            historyNextPageCommand = new RelayCommand(GoToNextHistoryPage, CanGoToNextHistoryPage);
            favoritePrevPageCommand = new RelayCommand(GoToPreviousFavoritePage, CanGoToPreviousFavoritePage);
            favoriteNextPageCommand = new RelayCommand(GoToNextFavoritePage, CanGoToNextFavoritePage);

            // Null, empty and whitespace-only text disables both copy commands, matching the early
            // return in CopyText.
            copyPromptCommand = new RelayCommand<string>(CopyPrompt, s => !string.IsNullOrWhiteSpace(s));
            copyNegativePromptCommand = new RelayCommand<string>(CopyNegativePrompt, s => !string.IsNullOrWhiteSpace(s));

            showFavoritesViewCommand = new RelayCommand(ShowFavoritesView);
            showHistoryViewCommand = new RelayCommand(HideFavoritesView);

            openHistoryPanelCommand = new RelayCommand(ShowHistoryPanel);
            closeHistoryPanelCommand = new RelayCommand(HideHistoryPanel);

            // GetDefaultView hands back the default view shared by every binding to
            // historyEntries, so this sort and filter also apply to any other control bound to
            // that collection.
            historyView = CollectionViewSource.GetDefaultView(historyEntries);
            historyView.SortDescriptions.Clear();
            // Newest entries come first. Only the view is sorted; historyEntries itself keeps
            // insertion order.
            historyView.SortDescriptions.Add(new SortDescription(nameof(AiImageHistoryEntryVm.CreatedAt), ListSortDirection.Descending));
            historyView.Filter = HistoryPanelFilter;

            favoriteView = CollectionViewSource.GetDefaultView(favoriteEntries);
            favoriteView.SortDescriptions.Clear();
            // nameof yields only the member name "CreatedAt", and the view resolves that name
            // against the favorite entry objects at runtime.
            favoriteView.SortDescriptions.Add(new SortDescription(nameof(AiImageHistoryEntryVm.CreatedAt), ListSortDirection.Descending));
            favoriteView.Filter = FavoriteMatchesFilter;

            RefreshProviderOptions();
            LoadFavoritesFile();
            // Passing null keeps the current favorite page index and asks the server for that page
            // again.
            LoadHistoryEntriesFromDatabase(null);
            RefreshAllViews();
            IsFavoritesViewSelected = true;
        }

        public RelayCommand HistoryPrevPageCommand
        {
            get { return historyPrevPageCommand; }
        }

        public RelayCommand HistoryNextPageCommand
        {
            get { return historyNextPageCommand; }
        }

        public RelayCommand FavoritePrevPageCommand
        {
            get { return favoritePrevPageCommand; }
        }

        public RelayCommand FavoriteNextPageCommand
        {
            get { return favoriteNextPageCommand; }
        }

        public RelayCommand ShowFavoritesViewCommand
        {
            get { return showFavoritesViewCommand; }
        }

        public RelayCommand ShowHistoryViewCommand
        {
            get { return showHistoryViewCommand; }
        }

        public RelayCommand OpenHistoryPanelCommand
        {
            get { return openHistoryPanelCommand; }
        }

        public RelayCommand CloseHistoryPanelCommand
        {
            get { return closeHistoryPanelCommand; }
        }

        public RelayCommand<string> CopyPromptCommand
        {
            get { return copyPromptCommand; }
        }

        public RelayCommand<string> CopyNegativePromptCommand
        {
            get { return copyNegativePromptCommand; }
        }

        /// <summary>
        /// Blank text returns with no toast at all. On success, a blank successMessage falls back
        /// to the default text. Any exception thrown while running the clipboard write produces the
        /// failure toast instead.
        /// </summary>
        private void CopyText(string text, string successMessage)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            try
            {
                RunOnUiThread(() => Clipboard.SetText(text));
                // The second argument is false for the success toast and true for the failure
                // toast below.
                ShowToastForError(string.IsNullOrWhiteSpace(successMessage) ? "已复制" : successMessage, false);
            }
            catch
            {
                ShowToastForError("复制失败", true);
            }
        }

        public bool IsHistoryPanelVisible
        {
            get { return historyPanelVisible; }
            // Side effects run only on a real change to true; hiding the panel just raises the
            // notification. Each refresh sits in its own try, so a failure in
            // RefreshMissingStatuses still lets the favorite page reload.
            set
            {
                if (historyPanelVisible != value)
                {
                    historyPanelVisible = value;
                    RaisePropertyChanged(nameof(IsHistoryPanelVisible));
                    if (historyPanelVisible)
                    {
                        try
                        {
                            RefreshMissingStatuses();
                        }
                        catch
                        {
                        }
                        try
                        {
                            LoadHistoryEntriesFromDatabase(null);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        public bool IsFavoritesViewSelected
        {
            get { return favoritesViewSelected; }
            // IsHistoryViewSelected and ClearHistoryPanelButtonText are read from this field, so
            // all three notifications are raised together.
            set
            {
                if (favoritesViewSelected != value)
                {
                    favoritesViewSelected = value;
                    RaisePropertyChanged(nameof(IsFavoritesViewSelected));
                    RaisePropertyChanged(nameof(IsHistoryViewSelected));
                    RaisePropertyChanged(nameof(ClearHistoryPanelButtonText));
                }
            }
        }

        /// <summary>
        /// Always the inverse of the favorites flag, so the two tabs can never both be selected. It
        /// has no setter; switching goes through IsFavoritesViewSelected.
        /// </summary>
        public bool IsHistoryViewSelected
        {
            get { return !favoritesViewSelected; }
        }

        /// <summary>
        /// Returns a constant. It is still re-raised on every tab switch, which makes bindings read
        /// it again.
        /// </summary>
        public string ClearHistoryPanelButtonText
        {
            get { return "删除当前页"; }
        }

        /// <summary>
        /// The first option has an empty key, which HistoryFilter treats as no provider filter.
        /// Each configured provider is added after it, and a null AiImageProviders leaves only that
        /// first option. The selection is reset to the first option, so every call discards the
        /// user's current provider choice.
        /// </summary>
        private void RefreshProviderOptions()
        {
            providerOptions.Clear();
            providerOptions.Add(new AiImageProviderOption("", "全部中转站"));

            var src = AiImageProviders == null ? new ObservableCollection<AiImageProviderOption>() : AiImageProviders;
            foreach (var p in src)
            {
                providerOptions.Add(p);
            }

            SelectedHistoryProviderFilter = providerOptions.FirstOrDefault();
        }

        /// <summary>
        /// Replaces historyEntries with one view model per item in the history file returned by
        /// fileStore.LoadAll. The clear runs inside the UI-thread delegate, and a null file or null
        /// Items leaves the collection empty.
        /// </summary>
        private void LoadFavoritesFile()
        {
            AiImageHistoryFileDto historyFile;
            AiImageFavoritesFileDto favoritesFile;
            fileStore.LoadAll(out historyFile, out favoritesFile);

            RunOnUiThread(() =>
            {
                historyEntries.Clear();
                if (historyFile != null && historyFile.Items != null)
                {
                    foreach (var dto in historyFile.Items)
                    {
                        historyEntries.Add(new AiImageHistoryEntryVm(dto));
                    }
                }
            });
        }

        /// <summary>
        /// Only persists history, by running SaveHistoryToFile through RunOnUiThread.
        /// </summary>
        private void RefreshAll()
        {
            RunOnUiThread(SaveHistoryToFile);
        }

        /// <summary>
        /// Starts a fetch of one favorites page from the server. It bails out when the feature is
        /// unavailable or a fetch is already running, optionally moves to a new page, marks the
        /// panel busy, and hands the request to a background task.
        /// </summary>
        private void LoadHistoryEntriesFromDatabase(int? pageIndex)
        {
            bool skip = false;
            // The feature check runs through RunOnUiThread, and the captured local is read right
            // after that call returns.
            RunOnUiThread(() => skip = !HasAiPaintingFeature());
            if (skip)
            {
                return;
            }

            // While a fetch is running, later calls return here before touching the page index, so
            // a page change requested mid-fetch is ignored rather than queued.
            if (isRefreshingFavorites)
            {
                return;
            }

            // Only positive indexes change the page; null, 0 or a negative value reloads the
            // current page. The field is written directly, so notifications are raised by hand.
            // When LoadHistoryPage later sets FavoritePageIndex to the same value, the setter sees
            // no change and raises nothing.
            if (pageIndex.HasValue && pageIndex.Value > 0)
            {
                favoritePageIndex = pageIndex.Value;
                RunOnUiThread(() =>
                {
                    RaisePropertyChanged(nameof(FavoritePageIndex));
                    RaisePropertyChanged(nameof(FavoritePageText));
                    RaisePropertyChanged(nameof(IsFavoritePagerVisible));
                });
            }

            SetFavoritesLoading(true);

            // Fire-and-forget: the method returns before the page arrives. The finally block
            // clears the busy state even if LoadHistoryPage throws.
            Task.Run(() =>
            {
                try
                {
                    LoadHistoryPage(favoritePageIndex, favoritePageSize);
                }
                finally
                {
                    SetFavoritesLoading(false);
                }
            });
        }

        /// <summary>
        /// The busy flag and its notifications are both set inside the UI-thread delegate. The
        /// favorite pager predicates read IsRefreshingFavoritesFromServer, so re-raising
        /// CanExecuteChanged disables prev and next for the length of a fetch. The null checks
        /// cover calls made before the commands exist.
        /// </summary>
        private void SetFavoritesLoading(bool isBusy)
        {
            RunOnUiThread(() =>
            {
                isRefreshingFavorites = isBusy;
                try
                {
                    RaisePropertyChanged(nameof(IsRefreshingFavoritesFromServer));
                    if (FavoritePrevPageCommand != null)
                    {
                        FavoritePrevPageCommand.RaiseCanExecuteChanged();
                    }
                    if (FavoriteNextPageCommand != null)
                    {
                        FavoriteNextPageCommand.RaiseCanExecuteChanged();
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// History paging is local. Values below 1 are clamped, so 0 becomes 1. Count notifications
        /// are raised only when the page actually changes, but the views are refreshed on every
        /// call.
        /// </summary>
        private void SetHistoryPage(int pageIndex)
        {
            if (pageIndex < 1)
            {
                pageIndex = 1;
            }

            if (currentPage != pageIndex)
            {
                currentPage = pageIndex;
                RunOnUiThread(RaiseHistoryCountChanged);
            }

            RefreshAllViews();
        }

        /// <summary>
        /// Allows going back only from page 2 onward; the try/catch turns any failure into a
        /// disabled button.
        /// </summary>
        private bool CanGoHistoryPrev()
        {
            try
            {
                return HistoryPageIndex > 1;
            }
            catch
            {
                return false;
            }
        }

        private bool CanGoHistoryNext()
        {
            try
            {
                return hasMorePages;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Values below 1 are clamped to 1 before fetching. Without the clamp,
        /// LoadHistoryEntriesFromDatabase would ignore a 0 and reload the current page instead of
        /// going to page 1.
        /// </summary>
        private void SetFavoritePage(int pageIndex)
        {
            if (pageIndex < 1)
            {
                pageIndex = 1;
            }

            LoadHistoryEntriesFromDatabase(pageIndex);
        }

        /// <summary>
        /// Both favorite predicates also require that no fetch is running.
        /// </summary>
        private bool CanGoFavoritePrev()
        {
            try
            {
                return FavoritePageIndex > 1 && !IsRefreshingFavoritesFromServer;
            }
            catch
            {
                return false;
            }
        }

        private bool CanGoFavoriteNext()
        {
            try
            {
                return FavoriteHasNextPage && !IsRefreshingFavoritesFromServer;
            }
            catch
            {
                return false;
            }
        }

        public bool IsRefreshingFavoritesFromServer
        {
            get { return isRefreshingFavorites; }
        }

        public int FavoritePageIndex
        {
            get { return favoritePageIndex; }
            // The setter is private and is assigned from the UI-thread delegate in
            // LoadHistoryPage. A real change re-raises the page text, pager visibility and
            // CanExecute for both pager commands.
            private set
            {
                if (favoritePageIndex != value)
                {
                    favoritePageIndex = value;
                    RaisePropertyChanged(nameof(FavoritePageIndex));
                    RaisePropertyChanged(nameof(FavoritePageText));
                    RaisePropertyChanged(nameof(IsFavoritePagerVisible));

                    try
                    {
                        if (FavoritePrevPageCommand != null)
                        {
                            FavoritePrevPageCommand.RaiseCanExecuteChanged();
                        }
                        if (FavoriteNextPageCommand != null)
                        {
                            FavoriteNextPageCommand.RaiseCanExecuteChanged();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        public int FavoritePageSize
        {
            get { return favoritePageSize; }
            // The page size changes only from server data. It is re-raised with the page text and
            // pager visibility.
            private set
            {
                if (favoritePageSize != value)
                {
                    favoritePageSize = value;
                    RaisePropertyChanged(nameof(FavoritePageSize));
                    RaisePropertyChanged(nameof(FavoritePageText));
                    RaisePropertyChanged(nameof(IsFavoritePagerVisible));
                }
            }
        }

        public bool FavoriteHasNextPage
        {
            get { return favoriteHasNextPage; }
            // A change re-raises only the next-page command, because previous-page does not depend
            // on this flag.
            private set
            {
                if (favoriteHasNextPage != value)
                {
                    favoriteHasNextPage = value;
                    RaisePropertyChanged(nameof(FavoriteHasNextPage));
                    RaisePropertyChanged(nameof(IsFavoritePagerVisible));
                    try
                    {
                        if (FavoriteNextPageCommand != null)
                        {
                            FavoriteNextPageCommand.RaiseCanExecuteChanged();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Shows only the page number, not a total. A formatting error yields an empty string.
        /// </summary>
        public string FavoritePageText
        {
            get
            {
                try
                {
                    return string.Format("第 {0} 页", FavoritePageIndex);
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        public int HistoryPageIndex
        {
            get { return currentPage; }
        }

        public string HistoryPageText
        {
            get
            {
                try
                {
                    return string.Format("第 {0} 页", HistoryPageIndex);
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Counts items in the filtered favoriteView, not in the raw collection, and enumerates the
        /// whole view on every read. A null view or any exception reports empty.
        /// </summary>
        public bool IsFavoritesEmpty
        {
            get
            {
                try
                {
                    var v = favoriteView;
                    var count = v == null ? 0 : (v.Cast<object>().Count());
                    return count <= 0;
                }
                catch
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Reads historyCount rather than counting historyView, so it reflects whatever last
        /// updated that count.
        /// </summary>
        public bool IsHistoryEmpty
        {
            get
            {
                try
                {
                    return historyCount <= 0;
                }
                catch
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// The history pager shows from page 2 onward, when more pages exist, or when the current
        /// page has entries. Example: page 1 with a historyCount of 0 and no further pages hides
        /// it.
        /// </summary>
        public bool IsHistoryPagerVisible
        {
            get
            {
                try
                {
                    if (HistoryPageIndex > 1)
                    {
                        return true;
                    }

                    if (hasMorePages)
                    {
                        return true;
                    }

                    return !IsHistoryEmpty;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Same rule as the history pager, using the favorite page index, FavoriteHasNextPage and
        /// the filtered favorite count.
        /// </summary>
        public bool IsFavoritePagerVisible
        {
            get
            {
                try
                {
                    if (FavoritePageIndex > 1)
                    {
                        return true;
                    }

                    if (FavoriteHasNextPage)
                    {
                        return true;
                    }

                    return !IsFavoritesEmpty;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs on the background task started by LoadHistoryEntriesFromDatabase. It fetches one
        /// page of task records, tolerates several response shapes and key spellings, and converts
        /// each record into a favorite entry. The parsed page is then published on the UI thread in
        /// one step.
        /// </summary>
        private void LoadHistoryPage(int pageIndex, int pageSize)
        {
            try
            {
                // The anonymous object serializes as pageIndex and pageSize. The value 30000 and
                // the accepted status list containing 200 go to SendProxyRequest as passed.
                var response = SendProxyRequest(
                    "POST",
                    "/svc_property/v1/userAIImageTask",
                    new { pageIndex, pageSize },
                    30000,
                    new[] { 200 });

                if (response == null)
                {
                    throw new InvalidOperationException(@"接口未返回数据。");
                }

                // A missing code reads as 0 through GetValueOrDefault, so it takes the generic
                // failure path. Code 20001 throws AiImageToolException, which the first catch
                // swallows with no toast. Any other code except 10000 throws with the server's
                // desc, which ends in the error toast.
                var code = response.Value<int?>("code");
                var cmd = code.GetValueOrDefault();
                if (cmd == 20001)
                {
                    throw new AiImageToolException(response.Value<string>("desc") ?? "中转站未登录。");
                }

                if (cmd != 10000)
                {
                    throw new InvalidOperationException(response.Value<string>("desc") ?? "接口返回失败。");
                }

                // The list is looked up under list, then items, then data. If none is an array, an
                // empty JArray is used, and the published page then clears favoriteEntries.
                var dataNode = response["data"];
                var listNode = dataNode == null ? null : dataNode["list"] as JArray;
                if (listNode == null && dataNode != null)
                {
                    listNode = dataNode["items"] as JArray;
                }
                if (listNode == null && dataNode != null)
                {
                    listNode = dataNode["data"] as JArray;
                }
                if (listNode == null)
                {
                    listNode = new JArray();
                }

                // Server-reported page index, size and total win over the requested values, trying
                // several spellings. Without a data node, the requested values are kept, and they
                // drive the bound paging properties.
                var effectivePageIndex = dataNode == null ? pageIndex : (dataNode.Value<int?>("pageIndex") ?? dataNode.Value<int?>("page") ?? dataNode.Value<int?>("PageIndex") ?? pageIndex);
                var effectivePageSize = dataNode == null ? pageSize : (dataNode.Value<int?>("pageSize") ?? (dataNode.Value<int?>("PageSize") ?? pageSize));
                var totalCount = dataNode == null ? null : (dataNode.Value<int?>("totalCount") ?? dataNode.Value<int?>("TotalCount") ?? dataNode.Value<int?>("total") ?? dataNode.Value<int?>("Total"));

                var entries = new List<AiImageFavoriteEntryVm>();
                var remotePendingMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                bool? backendHasNextPage = null;

                // The first non-null of hasNextPage, HasNextPage, hasNext and HasNext wins.
                if (dataNode != null)
                {
                    var remoteHasNext = dataNode.Value<bool?>("hasNextPage");
                    if (!remoteHasNext.HasValue)
                    {
                        remoteHasNext = dataNode.Value<bool?>("HasNextPage");
                    }
                    if (!remoteHasNext.HasValue)
                    {
                        remoteHasNext = dataNode.Value<bool?>("hasNext");
                    }
                    if (!remoteHasNext.HasValue)
                    {
                        remoteHasNext = dataNode.Value<bool?>("HasNext");
                    }
                    backendHasNextPage = remoteHasNext;
                }

                // An explicit flag wins first. Next comes the total: page 2, size 20, total 45
                // gives 40 < 45, so true; a total of 40 gives false. Last, a full page implies
                // more: 20 items at size 20 gives true, 7 gives false. Math.Max(1, …) stops a size
                // of 0 from treating an empty list as having a next page.
                bool hasNextPage;
                if (backendHasNextPage.HasValue)
                {
                    hasNextPage = backendHasNextPage.Value;
                }
                else if (totalCount.HasValue && effectivePageSize > 0)
                {
                    hasNextPage = effectivePageIndex * effectivePageSize < totalCount.Value;
                }
                else
                {
                    hasNextPage = listNode.Count >= Math.Max(1, effectivePageSize);
                }

                // Null items and records without a non-blank TaskID or id are skipped entirely.
                foreach (var t in listNode)
                {
                    if (t == null)
                    {
                        continue;
                    }

                    var id = t.Value<string>("TaskID") ?? t.Value<string>("id") ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    var name = t.Value<string>("Name") ?? t.Value<string>("displayName") ?? t.Value<string>("name") ?? string.Empty;
                    var providerKey = t.Value<string>("InterfaceProvider") ?? t.Value<string>("Provider") ?? string.Empty;
                    var createdAt = t.Value<string>("CreateDate") ?? t.Value<string>("CreatedAt");
                    var schemaVersion = t.Value<int?>("SchemaVersion");
                    if (!schemaVersion.HasValue)
                    {
                        schemaVersion = t.Value<int?>("schemaVersion");
                    }
                    if (!schemaVersion.HasValue)
                    {
                        schemaVersion = 1;
                    }
                    // The creation time defaults to now when the date is missing, cannot be
                    // parsed, or parses to DateTime.MinValue. A parsed string without an offset
                    // has Unspecified kind, which ToLocalTime treats as UTC and shifts into local
                    // time.
                    var dt = DateTime.Now;
                    if (!string.IsNullOrWhiteSpace(createdAt))
                    {
                        if (!DateTime.TryParse(createdAt, out dt) || dt == DateTime.MinValue)
                        {
                            dt = DateTime.Now;
                        }
                        else
                        {
                            dt = dt.ToLocalTime();
                        }
                    }
                    var parametersJson = t.Value<string>("Parameters") ?? t.Value<string>("ParametersJson") ?? string.Empty;

                    // Blank Parameters or JSON that fails to deserialize yields a fresh default
                    // snapshot, so one bad record does not abort the page.
                    AiImageRequestSnapshot snapshot;
                    try
                    {
                        snapshot = !string.IsNullOrWhiteSpace(parametersJson)
                            ? JsonConvert.DeserializeObject<AiImageRequestSnapshot>(parametersJson)
                            : new AiImageRequestSnapshot();
                    }
                    catch
                    {
                        snapshot = new AiImageRequestSnapshot();
                    }

                    // A non-blank provider key on the record overrides the one stored in the
                    // snapshot.
                    if (!string.IsNullOrWhiteSpace(providerKey))
                    {
                        snapshot.ProviderKey = providerKey;
                    }
                    // A missing reference count becomes 0. RequiresInputAssets is true only when
                    // the count is above 0.
                    var referenceCount = t.Value<int?>("ReferenceImageCount");
                    if (!referenceCount.HasValue)
                    {
                        referenceCount = t.Value<int?>("referenceImageCount");
                    }
                    if (!referenceCount.HasValue)
                    {
                        referenceCount = 0;
                    }

                    var e = new AiImageFavoriteEntryDto
                    {
                        Id = id,
                        CreatedAt = dt,
                        SchemaVersion = schemaVersion.GetValueOrDefault(1),
                        DisplayName = name,
                        RequiresInputAssets = referenceCount.Value > 0,
                        ReferenceImageCount = referenceCount.Value,
                        Snapshot = snapshot
                    };

                    entries.Add(new AiImageFavoriteEntryVm(e));

                    // The entry is added before this block, so a failure here only loses the token
                    // mapping. Tokens go into a case-insensitive map of token to task id, and a
                    // repeated token keeps the last task id seen.
                    try
                    {
                        if (snapshot != null && snapshot.Extras != null)
                        {
                            string taskToken;
                            if (snapshot.Extras.TryGetValue("__callRecordToken", out taskToken) && !string.IsNullOrWhiteSpace(taskToken))
                            {
                                remotePendingMap[taskToken] = id;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // All shared state changes in one UI-thread delegate. The paging setters raise
                // their own notifications, favoriteEntries is replaced, and
                // _pendingMetadataToTaskIdMap is rebuilt from this page alone, dropping tokens
                // from earlier pages. Emptiness and pager visibility are raised explicitly because
                // they depend on the view's count.
                RunOnUiThread(() =>
                {
                    FavoritePageIndex = effectivePageIndex;
                    FavoritePageSize = effectivePageSize;
                    FavoriteHasNextPage = hasNextPage;
                    favoriteEntries.Clear();
                    foreach (var vm in entries)
                    {
                        favoriteEntries.Add(vm);
                    }
                    _pendingMetadataToTaskIdMap.Clear();
                    foreach (var kv in remotePendingMap)
                    {
                        _pendingMetadataToTaskIdMap[kv.Key] = kv.Value;
                    }
                    RaisePropertyChanged(nameof(IsFavoritesEmpty));
                    RaisePropertyChanged(nameof(IsFavoritePagerVisible));
                });
            }
            catch (AiImageToolException)
            {
            }
            catch (Exception ex)
            {
                // Every other failure ends here as an error toast with the exception message
                // appended, including a null response and non-success codes other than 20001.
                ShowToastForError("保收藏接口加载失败：" + (ex.Message ?? string.Empty), true);
            }
        }

        /// <summary>
        /// Non-history items are hidden, and HistoryFilter is applied first. A non-empty
        /// historyIdFilter then limits the view to those ids; an empty set adds no restriction. Any
        /// exception shows the item rather than hiding it.
        /// </summary>
        private bool HistoryPanelFilter(object item)
        {
            try
            {
                var v = item as AiImageHistoryEntryVm;
                if (v == null)
                {
                    return false;
                }
                if (!HistoryFilter(v))
                {
                    return false;
                }

                if (historyIdFilter.Count > 0)
                {
                    return historyIdFilter.Contains(v.Id);
                }

                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A null selection or the empty-key option skips the provider check; otherwise keys are
        /// compared case-insensitively. The search text is trimmed, and blank text adds no filter.
        /// Otherwise the text must appear, ignoring case, in the prompt, model name or provider
        /// name; for example, "sd" matches a model named "SDXL".
        /// </summary>
        private bool HistoryFilter(AiImageHistoryEntryVm v)
        {
            if (v == null)
            {
                return false;
            }

            if (SelectedHistoryProviderFilter != null && !string.Equals(SelectedHistoryProviderFilter.Key, "", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(v.ProviderKey, SelectedHistoryProviderFilter.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            var q = (HistorySearchText ?? string.Empty).Trim();
            if (q.Length > 0)
            {
                var prompt = v.Prompt ?? string.Empty;
                var model = v.ModelName ?? string.Empty;
                var provider = v.ProviderName ?? string.Empty;

                if (prompt.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 &&
                    model.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 &&
                    provider.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
