/*
 * Drives a window that browses prompt templates from IPromptCommunityService in pages of twelve,
 * filtered by provider key, the all/favourites tab and a search text, and shows one template's
 * detail at a time. Every list load goes through LoadPageAsync. IsListLoading guards it so only
 * one load runs, and a later request is queued and replayed when that load ends. Detail actions
 * share IsDetailLoading as a busy flag, and detailLoadVersion lets OpenTemplateDetailAsync drop
 * replies to superseded requests. Failures land in ErrorMessage, which is cleared before each
 * operation and shows a toast when it goes from blank to set.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using LordaFen.Services;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// The setters of the loading and paging properties re-raise both the derived properties and
    /// the CanExecute of every command whose guard reads them.
    /// </summary>
    public sealed class PromptCommunityWindowViewModel : ViewModelBase
    {
        private readonly IPromptCommunityService service;
        /// <summary>
        /// Called with the open detail when the user reuses a template. A true return means it was
        /// applied and the window asks to close; a null handler makes reuse show a toast and do
        /// nothing.
        /// </summary>
        private readonly Func<PromptCommunityTemplateDetailVm, bool> reuseHandler;
        private bool isListLoading;
        private bool isDetailLoading;
        private string errorMessage;
        private bool isDetailVisible;
        /// <summary>
        /// One-based; holds the page number reported by the last successful response, not the one
        /// requested.
        /// </summary>
        private int pageIndex = 1;
        private int totalPages = 1;
        private PromptCommunityTemplateDetailVm currentDetail;
        private PromptCommunityTemplateSummaryVm selectedTemplate;
        private int detailScrollToTopToken;
        private const int PageSize = 12;
        /// <summary>
        /// Bumped by every detail open; a reply whose captured value no longer matches it is
        /// treated as stale and ignored.
        /// </summary>
        private int detailLoadVersion;
        /// <summary>
        /// Holds at most one page number, and each call made during a running load overwrites it,
        /// so only the newest request survives. Example: while page 1 loads, Next asks for 2 and
        /// then a tab change asks for 1, so page 1 is loaded afterwards.
        /// </summary>
        private int? pendingListPageIndex;
        private bool isFavoritesTabSelected;
        private string searchQuery;
        private ProviderKeyOption selectedProvider;

        /// <summary>
        /// Passes no service and no handler, so the fake service supplies data and reuse is
        /// unavailable.
        /// </summary>
        public PromptCommunityWindowViewModel() : this(null, null) { }

        public PromptCommunityWindowViewModel(IPromptCommunityService service, Func<PromptCommunityTemplateDetailVm, bool> reuseHandler)
        {
            // A null service falls back to FakePromptCommunityService, so later calls on service
            // need no null checks.
            this.service = service ?? new FakePromptCommunityService();
            this.reuseHandler = reuseHandler;
            // Keeps IsEmpty current whenever Items is cleared or filled.
            Items.CollectionChanged += OnItemsCollectionChanged;
            // The first option has an empty key, which LoadPageAsync sends unchanged as the
            // provider filter.
            this.ProviderOptions.Add(new ProviderKeyOption(string.Empty, "全部"));
            this.ProviderOptions.Add(new ProviderKeyOption("gemini", "gemini"));
            this.ProviderOptions.Add(new ProviderKeyOption("gpt_image1", "gpt_image1"));
            this.ProviderOptions.Add(new ProviderKeyOption("wanx_image", "wanx_image"));
            // The setter starts the first page load, so the call at the end of the constructor is
            // queued by the loading guard and runs once that load has finished.
            SelectedProvider = ProviderOptions[0];
            // Commands are created after the first load has already started and set IsListLoading,
            // which is why the property setters reach them through ?. while they are still null.
            RefreshCommand = new RelayCommand(OnRefresh, CanRefresh);
            PrevPageCommand = new RelayCommand(OnPrevPage, () => CanPrevPage);
            NextPageCommand = new RelayCommand(OnNextPage, () => CanNextPage);
            OpenDetailCommand = new RelayCommand<PromptCommunityTemplateSummaryVm>(OnOpenDetail, p => p != null);
            BackToListCommand = new RelayCommand(() => IsDetailVisible = false);
            ToggleFavoriteCommand = new RelayCommand(OnToggleFavorite, () => !IsDetailLoading);
            ImportToPromptFavoritesCommand = new RelayCommand(OnImportToPromptFavorites, () => !IsDetailLoading);
            ReuseTemplateCommand = new RelayCommand(OnReuseTemplate, () => !IsDetailLoading);
            OpenTutorialUrlCommand = new RelayCommand(OnOpenTutorialUrl);
            SelectAllTabCommand = new RelayCommand(() => SetFavoritesTab(false));
            SelectFavoritesTabCommand = new RelayCommand(() => SetFavoritesTab(true));
            SubmitSearchCommand = new RelayCommand(OnSearch, () => !IsListLoading);
            _ = LoadPageAsync(1);
        }

        public ObservableCollection<PromptCommunityTemplateSummaryVm> Items { get; } = new ObservableCollection<PromptCommunityTemplateSummaryVm>();
        public ObservableCollection<ProviderKeyOption> ProviderOptions { get; } = new ObservableCollection<ProviderKeyOption>();

        public bool IsListLoading
        {
            get => isListLoading;
            private set
            {
                // CanPrevPage, CanNextPage and IsEmpty all read IsListLoading, so they are
                // re-raised here together with the command guards. This lets the paging, refresh
                // and search buttons follow the flag.
                if (isListLoading != value)
                {
                    isListLoading = value;
                    RaisePropertyChanged(nameof(IsListLoading));
                    RaisePropertyChanged(nameof(CanPrevPage));
                    RaisePropertyChanged(nameof(CanNextPage));
                    RaisePropertyChanged(nameof(IsEmpty));
                    PrevPageCommand?.RaiseCanExecuteChanged();
                    NextPageCommand?.RaiseCanExecuteChanged();
                    RefreshCommand?.RaiseCanExecuteChanged();
                    SubmitSearchCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsDetailLoading
        {
            get => isDetailLoading;
            private set
            {
                // Toggle, import and reuse check IsDetailLoading in their CanExecute, so this
                // re-query is what disables them during a detail request.
                if (isDetailLoading != value)
                {
                    isDetailLoading = value;
                    RaisePropertyChanged(nameof(IsDetailLoading));
                    OpenDetailCommand?.RaiseCanExecuteChanged();
                    ToggleFavoriteCommand?.RaiseCanExecuteChanged();
                    ImportToPromptFavoritesCommand?.RaiseCanExecuteChanged();
                    ReuseTemplateCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsAnyLoading => IsListLoading || IsDetailLoading;

        public string ErrorMessage
        {
            get => errorMessage;
            private set
            {
                if (errorMessage != value)
                {
                    // Computed before the field changes, so a toast shows only when the message
                    // goes from blank to non-blank. Example: "" to "timeout" toasts, but "timeout"
                    // to "refused" does not, because no clear happened between them.
                    bool show = string.IsNullOrWhiteSpace(errorMessage) && !string.IsNullOrWhiteSpace(value);
                    errorMessage = value;
                    RaisePropertyChanged(nameof(ErrorMessage));
                    RaisePropertyChanged(nameof(HasError));
                    RaisePropertyChanged(nameof(IsEmpty));
                    if (show)
                    {
                        // Any exception from the toast is swallowed, so reporting an error cannot
                        // itself throw out of the setter.
                        try { ToastNotifier.ShowToast(IntPtr.Zero, value, true, 2000); } catch { }
                    }
                }
            }
        }

        public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
        /// <summary>
        /// True only when no load is running, no error is shown and the list has no entries, which
        /// tells an empty page apart from a failed or pending one.
        /// </summary>
        public bool IsEmpty => !IsListLoading && !HasError && Items.Count == 0;
        public bool IsDetailVisible
        {
            get => isDetailVisible;
            private set
            {
                if (isDetailVisible != value)
                {
                    isDetailVisible = value;
                    RaisePropertyChanged(nameof(IsDetailVisible));
                }
            }
        }
        public int PageIndex
        {
            get => pageIndex;
            private set
            {
                if (pageIndex != value)
                {
                    pageIndex = value;
                    RaisePropertyChanged(nameof(PageIndex));
                    RaisePropertyChanged(nameof(PageText));
                    RaisePropertyChanged(nameof(CanPrevPage));
                    RaisePropertyChanged(nameof(CanNextPage));
                    PrevPageCommand?.RaiseCanExecuteChanged();
                    NextPageCommand?.RaiseCanExecuteChanged();
                }
            }
        }
        public int TotalPages
        {
            get => totalPages;
            private set
            {
                if (totalPages != value)
                {
                    totalPages = value;
                    RaisePropertyChanged(nameof(TotalPages));
                    RaisePropertyChanged(nameof(PageText));
                    RaisePropertyChanged(nameof(CanPrevPage));
                    RaisePropertyChanged(nameof(CanNextPage));
                    PrevPageCommand?.RaiseCanExecuteChanged();
                    NextPageCommand?.RaiseCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// Fills the fixed page label with both numbers; for example, page 2 of 5 puts the values 2
        /// and 5 into that text.
        /// </summary>
        public string PageText => $"第 {PageIndex} / {TotalPages} 页";
        public bool CanPrevPage => !IsListLoading && PageIndex > 1;
        /// <summary>
        /// With one page in total, both CanPrevPage and CanNextPage are false, since 1 is neither
        /// above 1 nor below 1.
        /// </summary>
        public bool CanNextPage => !IsListLoading && PageIndex < TotalPages;
        public PromptCommunityTemplateDetailVm CurrentDetail
        {
            get => currentDetail;
            private set
            {
                // Compares references, so assigning a new view model for the same template still
                // raises the change.
                if (!object.ReferenceEquals(currentDetail, value))
                {
                    currentDetail = value;
                    RaisePropertyChanged(nameof(CurrentDetail));
                }
            }
        }
        /// <summary>
        /// The list entry whose detail was opened last.
        /// </summary>
        public PromptCommunityTemplateSummaryVm SelectedTemplate
        {
            get => selectedTemplate;
            private set
            {
                if (!object.ReferenceEquals(selectedTemplate, value))
                {
                    selectedTemplate = value;
                    RaisePropertyChanged(nameof(SelectedTemplate));
                }
            }
        }
        /// <summary>
        /// Incremented on each successful detail open, so a listener sees a new value even when the
        /// same template is opened twice in a row.
        /// </summary>
        public int DetailScrollToTopToken
        {
            get => detailScrollToTopToken;
            private set
            {
                if (detailScrollToTopToken != value)
                {
                    detailScrollToTopToken = value;
                    RaisePropertyChanged(nameof(DetailScrollToTopToken));
                }
            }
        }

        public RelayCommand RefreshCommand
        {
            get;
        }

        public RelayCommand PrevPageCommand
        {
            get;
        }

        public RelayCommand NextPageCommand
        {
            get;
        }

        public RelayCommand<PromptCommunityTemplateSummaryVm> OpenDetailCommand
        {
            get;
        }

        public RelayCommand BackToListCommand
        {
            get;
        }

        public RelayCommand ToggleFavoriteCommand
        {
            get;
        }

        public RelayCommand ImportToPromptFavoritesCommand
        {
            get;
        }

        public RelayCommand ReuseTemplateCommand
        {
            get;
        }

        public RelayCommand OpenTutorialUrlCommand
        {
            get;
        }

        /// <summary>
        /// Raised only by OnReuseTemplate, after the reuse handler reports success.
        /// </summary>
        public event Action RequestClose;

        public RelayCommand SelectAllTabCommand { get; }
        public RelayCommand SelectFavoritesTabCommand { get; }
        public RelayCommand SubmitSearchCommand { get; }

        /// <summary>
        /// Both tab properties read the one field, so exactly one of them is true at any time.
        /// </summary>
        public bool IsAllTabSelected => !isFavoritesTabSelected;
        public bool IsFavoritesTabSelected => isFavoritesTabSelected;

        public ProviderKeyOption SelectedProvider
        {
            get => selectedProvider;
            set
            {
                // ProviderKeyOption defines no equality operator, so this is a reference
                // comparison; any change of selection reloads from page 1.
                if (selectedProvider != value)
                {
                    selectedProvider = value;
                    RaisePropertyChanged(nameof(SelectedProvider));
                    _ = LoadPageAsync(1);
                }
            }
        }
        public string SearchQuery
        {
            get => searchQuery;
            set
            {
                // Editing the text does not reload; the query is read only when
                // SubmitSearchCommand or another load runs.
                if (searchQuery != value)
                {
                    searchQuery = value;
                    RaisePropertyChanged(nameof(SearchQuery));
                    RaisePropertyChanged(nameof(IsSearchQueryEmpty));
                }
            }
        }
        public bool IsSearchQueryEmpty => string.IsNullOrWhiteSpace(SearchQuery);

        /// <summary>
        /// Pairs the provider key sent to the service with the text shown in the picker; ToString
        /// returns that text for controls that display the object directly.
        /// </summary>
        public sealed class ProviderKeyOption
        {
            private readonly string key;
            private readonly string displayName;

            public ProviderKeyOption(string key, string displayName)
            {
                // The key field is set first because the next line reads Key: a blank display name
                // falls back to the key, so new ProviderKeyOption("gemini", "") shows "gemini".
                this.key = key ?? string.Empty;
                this.displayName = string.IsNullOrWhiteSpace(displayName) ? Key : displayName;
            }

            public string Key => key;
            public string DisplayName => displayName;

            public override string ToString()
            {
                return DisplayName;
            }
        }

        private void SetFavoritesTab(bool isFavoritesTab)
        {
            // Re-selecting the current tab returns early, so it does not reload.
            if (isFavoritesTabSelected == isFavoritesTab)
            {
                return;
            }
            isFavoritesTabSelected = isFavoritesTab;
            RaisePropertyChanged(nameof(IsAllTabSelected));
            RaisePropertyChanged(nameof(IsFavoritesTabSelected));
            _ = LoadPageAsync(1);
        }

        private async Task LoadPageAsync(int pageIndex)
        {
            // A load already running makes this call queue its page and return. The newest queued
            // page is loaded once the running load finishes, so a provider, tab or search change
            // made meanwhile still reloads the list.
            if (IsListLoading) { pendingListPageIndex = pageIndex; return; }
            // Clearing first means a new failure shows a toast even if the previous load also
            // failed.
            ErrorMessage = string.Empty;
            IsListLoading = true;
            RaisePropertyChanged(nameof(IsEmpty));
            try
            {
                // A null selection falls back to the same empty key used by the first option.
                string provider = SelectedProvider != null ? SelectedProvider.Key : string.Empty;
                string query = SearchQuery;
                // ConfigureAwait(true) resumes on the context captured when the load started, so
                // Items and the bound properties below are updated there rather than on a pool
                // thread.
                PagedResultDto<PromptTemplateSummaryDto> result = await service.GetTemplatesAsync(pageIndex, PageSize, isFavoritesTabSelected, provider, query).ConfigureAwait(true);
                // A null response is turned into an exception so it ends up in ErrorMessage like
                // any other failure.
                if (result == null)
                {
                    throw new Exception("模板列表返回为空。");
                }
                // Items is cleared only after a response arrived, so a failed load leaves the
                // previous page on screen.
                Items.Clear();
                if (result.Items != null)
                {
                    foreach (var dto in result.Items)
                    {
                        Items.Add(new PromptCommunityTemplateSummaryVm(dto));
                    }
                }
                PageIndex = result.PageIndex;
                // A total of zero or less is clamped to one, so an empty result still reads as
                // page 1 of 1 and disables Next.
                TotalPages = Math.Max(1, result.TotalPages);
                // A successful load always returns the view to the list, including a reload
                // triggered from the detail.
                IsDetailVisible = false;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                // The flag is reset before the queued page starts; otherwise the replayed call
                // would see a load running and queue itself again.
                IsListLoading = false;
                RaisePropertyChanged(nameof(IsEmpty));
                if (pendingListPageIndex.HasValue)
                {
                    int nextPageIndex = pendingListPageIndex.Value;
                    pendingListPageIndex = null;
                    _ = LoadPageAsync(nextPageIndex);
                }
            }
        }

        private async Task OpenTemplateDetailAsync(PromptCommunityTemplateSummaryVm summary)
        {
            if (summary == null) return;
            // Captures this request's number; another open started before the await completes
            // raises detailLoadVersion and marks this one stale. Example: open A gets 1, open B
            // gets 2, and A's reply then arrives with 1 and is dropped.
            int version = ++detailLoadVersion;
            ErrorMessage = string.Empty;
            IsDetailLoading = true;
            try
            {
                var detail = await service.GetTemplateDetailAsync(summary.TemplateId).ConfigureAwait(true);
                if (version != detailLoadVersion)
                {
                    return;
                }
                if (detail == null)
                {
                    throw new Exception("模板详情返回为空。");
                }
                // The list entry's favourite state overwrites the flag in the returned data before
                // the view model is built from it.
                detail.IsCommunityFavorited = summary.IsFavorited;
                CurrentDetail = new PromptCommunityTemplateDetailVm(detail);
                IsDetailVisible = true;
                DetailScrollToTopToken++;
            }
            catch (Exception ex)
            {
                // Errors of a superseded request are dropped too, so they cannot replace the state
                // of the newer one.
                if (version != detailLoadVersion)
                {
                    return;
                }
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Only the newest request clears the busy flag, so a stale one finishing early
                // leaves it set while the newer request is still pending.
                if (version == detailLoadVersion)
                {
                    IsDetailLoading = false;
                }
            }
        }

        private void OnOpenTutorialUrl()
        {
            // Does nothing unless a detail is shown with a non-blank tutorial address.
            if (!IsDetailVisible || CurrentDetail == null || string.IsNullOrWhiteSpace(CurrentDetail.TutorialUrl))
            {
                return;
            }
            Uri tutorialUri;
            // After trimming, only absolute http or https addresses are opened; anything else is
            // silently ignored.
            if (!Uri.TryCreate(CurrentDetail.TutorialUrl.Trim(), UriKind.Absolute, out tutorialUri)
                || (tutorialUri.Scheme != Uri.UriSchemeHttp && tutorialUri.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }
            try
            {
                // UseShellExecute hands the address to the system's default handler, and a failure
                // to start it is swallowed.
                Process.Start(new ProcessStartInfo
                {
                    FileName = tutorialUri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private async Task ToggleFavoriteAsync()
        {
            // Checked here as well as by CanExecute, so a call made while a detail request runs
            // does nothing.
            if (!IsDetailVisible || CurrentDetail == null || IsDetailLoading) return;
            ErrorMessage = string.Empty;
            IsDetailLoading = true;
            try
            {
                bool newState = !CurrentDetail.IsFavorited;
                // The state returned by the service is stored rather than newState, so the view
                // follows what the service reports.
                bool result = await service.SetCommunityFavoriteAsync(CurrentDetail.TemplateId, newState).ConfigureAwait(true);
                CurrentDetail.IsFavorited = result;
                // Template ids match ignoring case, and only the first matching list entry is
                // updated.
                foreach (var item in Items)
                {
                    if (item != null && string.Equals(item.TemplateId, CurrentDetail.TemplateId, StringComparison.OrdinalIgnoreCase))
                    {
                        item.IsFavorited = result;
                        break;
                    }
                }
                // On the favourites tab an unfavourited template no longer belongs to the list, so
                // the detail closes and the current page reloads while the busy flag is still set.
                if (IsFavoritesTabSelected && !result)
                {
                    IsDetailVisible = false;
                    await LoadPageAsync(PageIndex).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsDetailLoading = false;
            }
        }

        private void OnItemsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(IsEmpty));
        }

        private void OnRefresh()
        {
            _ = LoadPageAsync(PageIndex);
        }

        private bool CanRefresh()
        {
            return !IsListLoading;
        }

        private void OnPrevPage()
        {
            // Runs only when CanPrevPage allowed it; the page shown afterwards is whatever page
            // number the service returns.
            _ = LoadPageAsync(PageIndex - 1);
        }

        private void OnNextPage()
        {
            _ = LoadPageAsync(PageIndex + 1);
        }

        private void OnOpenDetail(PromptCommunityTemplateSummaryVm item)
        {
            // Set before loading starts, so it names the clicked entry even if the detail request
            // fails or is superseded.
            SelectedTemplate = item;
            _ = OpenTemplateDetailAsync(item);
        }

        private void OnToggleFavorite()
        {
            _ = ToggleFavoriteAsync();
        }

        private void OnImportToPromptFavorites()
        {
            _ = ImportToPromptFavoritesAsync();
        }

        private void OnReuseTemplate()
        {
            // Unlike import and toggle, this method is synchronous, so the handler's work
            // completes before the busy flag is cleared.
            if (!IsDetailVisible || CurrentDetail == null || IsDetailLoading) return;
            // A template that cannot be imported is refused with its own reason, or with a fixed
            // message when none is given.
            if (!CurrentDetail.CanImport)
            {
                string msg = string.IsNullOrWhiteSpace(CurrentDetail.CannotImportReason) ? "当前模板不可复用。" : CurrentDetail.CannotImportReason;
                ToastNotifier.ShowToast(IntPtr.Zero, msg, true, 2000);
                return;
            }
            if (reuseHandler == null)
            {
                ToastNotifier.ShowToast(IntPtr.Zero, "当前入口暂不支持复用模板。", true, 2000);
                return;
            }

            ErrorMessage = string.Empty;
            // The busy flag disables the detail commands while the handler runs. The finally block
            // resets it on every path, including the early return after a handler exception.
            IsDetailLoading = true;
            try
            {
                bool applied = false;
                try
                {
                    applied = reuseHandler(CurrentDetail);
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                    ToastNotifier.ShowToast(IntPtr.Zero, "复用模板失败：" + ex.Message, true, 2000);
                    return;
                }

                if (applied)
                {
                    // Only a true result closes the window; false shows a generic failure toast
                    // and keeps the detail open.
                    RequestClose?.Invoke();
                }
                else
                {
                    ToastNotifier.ShowToast(IntPtr.Zero, "复用模板失败，请稍后重试。", true, 2000);
                }
            }
            finally
            {
                IsDetailLoading = false;
            }
        }

        private void OnSearch()
        {
            // Always restarts at page 1 so the new query's results are not paged from the old
            // position.
            _ = LoadPageAsync(1);
        }

        private async Task ImportToPromptFavoritesAsync()
        {
            // Same guards as ToggleFavoriteAsync, and a template with CanImport false is refused
            // before any service call.
            if (!IsDetailVisible || CurrentDetail == null || IsDetailLoading) return;
            if (!CurrentDetail.CanImport)
            {
                string msg = string.IsNullOrWhiteSpace(CurrentDetail.CannotImportReason)
                    ? "当前模板文件缺失，暂时无法导入。"
                    : CurrentDetail.CannotImportReason;
                ToastNotifier.ShowToast(IntPtr.Zero, msg, true, 2000);
                return;
            }
            ErrorMessage = string.Empty;
            IsDetailLoading = true;
            try
            {
                // Import runs first; the favourite call below happens only after it succeeded.
                await service.ImportToPromptFavoritesAsync(CurrentDetail.TemplateId).ConfigureAwait(true);
                ToastNotifier.ShowToast(IntPtr.Zero, "导入成功！", false, 2000);
                // Importing also favourites the template in the community list when it was not
                // already favourited. If that second call throws, the success toast has already
                // shown and the failure toast follows it.
                if (!CurrentDetail.IsFavorited)
                {
                    bool newState = true;
                    // As in ToggleFavoriteAsync, the returned state is stored and copied to the
                    // first list entry with the same id.
                    bool result = await service.SetCommunityFavoriteAsync(CurrentDetail.TemplateId, newState).ConfigureAwait(true);
                    CurrentDetail.IsFavorited = result;
                    foreach (var item in Items)
                    {
                        if (item != null && string.Equals(item.TemplateId, CurrentDetail.TemplateId, StringComparison.OrdinalIgnoreCase))
                        {
                            item.IsFavorited = result;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                ToastNotifier.ShowToast(IntPtr.Zero, "导入提示词库失败：" + ex.Message, true, 2000);
            }
            finally
            {
                IsDetailLoading = false;
            }
        }
    }
}
