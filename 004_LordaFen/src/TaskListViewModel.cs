/*
 * Runs the task center's list and detail screens on top of a shared polling service, turning its
 * task collection, paging state and server counters into bindable properties. The constructor
 * subscribes to events from the service, the app state object and every task item, and Dispose
 * removes those subscriptions. Handlers that may fire off the UI thread send their work through
 * the dispatcher captured at construction. Opening a detail selects a task, fetches its server
 * detail and fills the input sections, result URL and failure text; import and regenerate then act
 * on that selected task. Many properties are computed from others, so setters also raise
 * notifications for the properties that depend on them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Common.Models.DTOs;
using LordaFen.ViewModels.Tasks;
using DrareriaShared.UI.Controls;
using Dialogs;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SilverUtil.Logging;

/// <summary>
/// 任务中心 ViewModel。
/// </summary>
internal sealed partial class TaskListViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Supplies the Tasks collection, paging state, server counters and the detail and regenerate
    /// calls; its PropertyChanged events drive most UI refreshes through OnServicePropertyChanged.
    /// </summary>
    private readonly TaskPoller _service;
    /// <summary>
    /// Its IsLoggedIn and IsTaskCenterOpen changes trigger reloads and restart polling.
    /// </summary>
    private readonly TaskCenterState _appContext;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// These counters are filled only by RefreshStats from the service's server-side counters,
    /// never by counting the local Tasks collection.
    /// </summary>
    private int _totalCount;
    private int _activeCount;
    private int _completedCount;
    private int _failedCount;
    private bool _hasLoaded;
    private bool _hasError;
    private string _errorMessage;

    private TaskListViewModel()
    {
        // Every later CheckAccess/BeginInvoke marshals to the thread captured here, so the first
        // GetInstance call must come from the UI thread.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _service = TaskPoller.GetInstance();
        _appContext = TaskCenterState.GetInstance();
        // Tasks is set once here, so it keeps whatever collection the service exposed at
        // construction; a later replacement inside the service would not be seen.
        Tasks = _service.Tasks;

        if (Tasks != null)
        {
            // Items already present are hooked by the loop below, and later items are hooked
            // through OnTasksCollectionChanged, so every item gets the handler exactly once.
            Tasks.CollectionChanged += OnTasksCollectionChanged;

            foreach (var task in Tasks)
            {
                AttachTask(task, true);
            }
        }

        // Raises IsEmpty for the initial state, because the collection may already hold items or
        // be empty.
        NotifyEmptyChanged();

        try
        {
            // A failure to subscribe is swallowed, so construction still finishes without
            // reload-on-login behaviour.
            _appContext.PropertyChanged += OnAppContextPropertyChanged;
        }
        catch (Exception)
        {
        }

        try
        {
            _service.PropertyChanged += OnServicePropertyChanged;
        }
        catch (Exception)
        {
        }

        LocalLogger.Info(LogFeatures.UI, string.Format("TaskCenterViewModel 构造完成, ThreadId={0}", _dispatcher.Thread.ManagedThreadId), string.Empty, 0);
    }

    private static TaskListViewModel _instance;

    /// <summary>
    /// The first call creates the instance, and later calls return that same object.
    /// </summary>
    public static TaskListViewModel GetInstance()
    {
        return _instance ?? (_instance = new TaskListViewModel());
    }

    /// <summary>
    /// Reverses each subscription made in the constructor, including the per-item handlers, so the
    /// service and app state no longer reference this object.
    /// </summary>
    public void Dispose()
    {
        if (Tasks != null)
        {
            Tasks.CollectionChanged -= OnTasksCollectionChanged;

            foreach (var task in Tasks)
            {
                AttachTask(task, false);
            }
        }

        if (_appContext != null)
        {
            _appContext.PropertyChanged -= OnAppContextPropertyChanged;
        }

        if (_service != null)
        {
            _service.PropertyChanged -= OnServicePropertyChanged;
        }

        LocalLogger.Info(LogFeatures.UI, string.Format("TaskCenterViewModel 已释放, ThreadId={0}", _dispatcher.Thread.ManagedThreadId), string.Empty, 0);
    }

    public ObservableCollection<TaskItemViewModel> Tasks { get; }

    /// <summary>
    /// Like the other counters, the setter skips notification when the value is unchanged.
    /// </summary>
    public int TotalCount
    {
        get { return _totalCount; }
        private set
        {
            if (_totalCount == value) return;
            _totalCount = value;
            RaisePropertyChanged("TotalCount");
        }
    }

    public int ActiveCount
    {
        get { return _activeCount; }
        private set
        {
            if (_activeCount == value) return;
            _activeCount = value;
            RaisePropertyChanged("ActiveCount");
        }
    }

    public int CompletedCount
    {
        get { return _completedCount; }
        private set
        {
            if (_completedCount == value) return;
            _completedCount = value;
            RaisePropertyChanged("CompletedCount");
        }
    }

    public int FailedCount
    {
        get { return _failedCount; }
        private set
        {
            if (_failedCount == value) return;
            _failedCount = value;
            RaisePropertyChanged("FailedCount");
        }
    }

    /// <summary>
    /// There is no backing field, so change notifications come only from OnLoadingChanged or
    /// RaiseLoadStateChanged.
    /// </summary>
    public bool IsLoading => _service.IsLoading;

    /// <summary>
    /// Also raises IsEmpty, because IsEmpty stays false until the first load has finished.
    /// </summary>
    public bool HasLoaded
    {
        get { return _hasLoaded; }
        private set
        {
            if (_hasLoaded == value) return;
            _hasLoaded = value;
            RaisePropertyChanged("HasLoaded");
            RaisePropertyChanged("IsEmpty");
        }
    }

    public bool HasError
    {
        get { return _hasError; }
        private set
        {
            if (_hasError == value) return;
            _hasError = value;
            RaisePropertyChanged("HasError");
        }
    }

    public string ErrorMessage
    {
        get { return _errorMessage; }
        private set
        {
            if (_errorMessage == value) return;
            _errorMessage = value;
            RaisePropertyChanged("ErrorMessage");
        }
    }

    /// <summary>
    /// True only for the very first load; later reloads keep HasLoaded true, so this stays false
    /// for them.
    /// </summary>
    public bool IsFirstLoading => IsLoading && !HasLoaded;

    /// <summary>
    /// The list is hidden while loading, after an error, or while a task detail is open.
    /// </summary>
    public bool ShowContent => !IsLoading && !HasError && !IsDetailOpen;

    public bool ShowPagination => HasPagination && !IsDetailOpen;

    /// <summary>
    /// Requiring HasLoaded keeps the empty state from flashing before the first page arrives.
    /// </summary>
    public bool IsEmpty => HasLoaded && Tasks != null && Tasks.Count == 0;

    /// <summary>
    /// ConfigureAwait(false) lets PollTasks and the rest of this handler continue on a thread-pool
    /// thread after the reload.
    /// </summary>
    private async void OnAppContextPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e == null)
            return;

        // On a sign-in change, or when the task center opens, the list reloads only while the
        // task center is open. Polling is started again in either case.
        if (e.PropertyName == "IsLoggedIn" || e.PropertyName == "IsTaskCenterOpen")
        {
            if (_appContext.IsTaskCenterOpen)
            {
                await ReloadTaskCenterAsync().ConfigureAwait(false);
            }
            _service.PollTasks();
        }
    }

    /// <summary>
    /// Maps service property names to a UI refresh action, and ignores any other name. For example,
    /// ServerFailedCount leads to RefreshStats and CurrentPage leads to PostRefreshUiUpdate.
    /// </summary>
    private void OnServicePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e == null || string.IsNullOrWhiteSpace(e.PropertyName))
            return;

        var dispatcher = _dispatcher;
        Action update = null;

        if (e.PropertyName == "IsLoading")
        {
            update = OnLoadingChanged;
        }
        else if (e.PropertyName == "CurrentPage" || e.PropertyName == "TotalPages"
            || e.PropertyName == "HasNextPage"
            || e.PropertyName == "HasPreviousPage")
        {
            update = PostRefreshUiUpdate;
        }
        else if (e.PropertyName == "ServerTotalTasks"
            || e.PropertyName == "ServerProcessingCount"
            || e.PropertyName == "ServerCompletedCount"
            || e.PropertyName == "ServerFailedCount")
        {
            update = RefreshStats;
        }

        if (update != null)
        {
            // When raised from a background thread, the update is queued at Background priority
            // and runs later; on the UI thread it runs at once.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(update, DispatcherPriority.Background);
                return;
            }
            update();
        }
    }

    /// <summary>
    /// Removed items are handled before added ones, so a Replace first unhooks the old item and
    /// then hooks the new one. Exceptions are swallowed, but IsEmpty is still re-raised afterwards.
    /// </summary>
    private void OnTasksCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        try
        {
            if (e?.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    // An item that is not a TaskItemViewModel becomes null, and AttachTask ignores
                    // it.
                    AttachTask(item as TaskItemViewModel, false);
                }
            }

            if (e?.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    AttachTask(item as TaskItemViewModel, true);
                }
            }
        }
        catch (Exception)
        {
        }

        NotifyEmptyChanged();
    }

    /// <summary>
    /// One method both adds and removes the handler, which keeps subscription and unsubscription
    /// symmetric across the constructor, Dispose and collection changes.
    /// </summary>
    private void AttachTask(TaskItemViewModel task, bool attach)
    {
        if (task == null)
            return;

        if (attach)
        {
            task.PropertyChanged += OnTaskPropertyChanged;
        }
        else
        {
            task.PropertyChanged -= OnTaskPropertyChanged;
        }
    }

    private void OnTaskPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Null args or a blank property name follow the INotifyPropertyChanged convention for "all
        // properties changed", so both refreshes below run.
        var isAnyProperty = e == null || string.IsNullOrWhiteSpace(e.PropertyName);
        if (isAnyProperty || e.PropertyName == "Status" || e.PropertyName == "IsActive" || e.PropertyName == "IsCompleted")
        {
            NotifyEmptyChanged();
        }

        if (isAnyProperty || e.PropertyName == "CanRegenerate")
        {
            var task = sender as TaskItemViewModel;
            // Only the selected task matters, because this view model's CanRegenerate reads from
            // SelectedTask.
            if (task != null && task == SelectedTask)
            {
                RaisePropertyChanged("CanRegenerate");
                RaisePropertyChanged("ShowRegenerateButton");
            }
        }
    }

    /// <summary>
    /// When called off the UI thread, it re-queues itself on the dispatcher and returns, so
    /// RaisePropertyChanged only runs on the dispatcher thread.
    /// </summary>
    private void NotifyEmptyChanged()
    {
        var dispatcher = _dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(NotifyEmptyChanged), DispatcherPriority.Background);
            return;
        }

        RaisePropertyChanged("IsEmpty");
    }

    /// <summary>
    /// The values come from the service's server totals rather than from Tasks, so they can differ
    /// from the number of loaded items.
    /// </summary>
    private void RefreshStats()
    {
        TotalCount = _service.TotalServerTasks;
        ActiveCount = _service.ServerProcessingCount;
        CompletedCount = _service.ServerCompletedCount;
        FailedCount = _service.ServerFailedCount;
    }

    private void OnLoadingChanged()
    {
        RaisePropertyChanged("IsLoading");
        RaisePropertyChanged("IsFirstLoading");
        RaisePropertyChanged("ShowContent");
    }

    /// <summary>
    /// Unlike OnLoadingChanged, this also raises IsEmpty, because it runs after a reload that may
    /// have changed both HasLoaded and the item count.
    /// </summary>
    private void RaiseLoadStateChanged()
    {
        RaisePropertyChanged("IsLoading");
        RaisePropertyChanged("IsFirstLoading");
        RaisePropertyChanged("ShowContent");
        RaisePropertyChanged("IsEmpty");
    }

    #region 帮助弹窗状态

    private bool _isHelpOpen;
    private RelayCommand _toggleHelpCommand;

    /// <summary>
    /// 帮助内容弹窗是否打开
    /// </summary>
    public bool IsHelpOpen
    {
        get { return _isHelpOpen; }
        set
        {
            if (_isHelpOpen == value) return;
            _isHelpOpen = value;
            RaisePropertyChanged("IsHelpOpen");
        }
    }

    public RelayCommand ToggleHelpCommand
    {
        // The command is created lazily on first access and flips the popup flag.
        get { return _toggleHelpCommand ?? (_toggleHelpCommand = new RelayCommand(() => IsHelpOpen = !IsHelpOpen)); }
    }

    #endregion

    #region 列表/详情 切换

    private TaskItemViewModel _selectedTask;

    public TaskItemViewModel SelectedTask
    {
        get { return _selectedTask; }
        private set
        {
            // Uses reference equality, so reselecting the same item object raises no
            // notifications.
            if (ReferenceEquals(_selectedTask, value)) return;
            _selectedTask = value;
            RaisePropertyChanged("SelectedTask");
            RaisePropertyChanged("IsDetailOpen");
        }
    }

    public bool IsDetailOpen => SelectedTask != null;

    private List<TaskInputSectionDto> _detailInputSections;

    /// <summary>详情页输入数据。</summary>
    public List<TaskInputSectionDto> DetailInputSections
    {
        get { return _detailInputSections; }
        // Unlike the other setters, this always notifies, even when the same list is assigned
        // again.
        private set
        {
            _detailInputSections = value;
            RaisePropertyChanged("DetailInputSections");
        }
    }

    private string _detailResultUrl;

    /// <summary>详情页结果 URL。</summary>
    public string DetailResultUrl
    {
        get { return _detailResultUrl; }
        private set
        {
            if (_detailResultUrl == value) return;
            _detailResultUrl = value;
            RaisePropertyChanged("DetailResultUrl");
            RaisePropertyChanged("HasDetailResult");
            RaisePropertyChanged("ShowImportButton");
        }
    }

    /// <summary>是否有可下载的结果文件。</summary>
    public bool HasDetailResult => !string.IsNullOrWhiteSpace(DetailResultUrl);

    /// <summary>详情数据是否正在加载。</summary>
    public bool IsDetailDataLoading => IsDetailOpen && DetailInputSections == null;

    /// <summary>
    /// A null DetailInputSections marks the detail as still loading, and LoadDetailAsync replaces
    /// it with a list once the fetch ends.
    /// </summary>
    private string _detailFailureMessage;

    /// <summary>详情页失败消息。</summary>
    public string DetailFailureMessage
    {
        get { return _detailFailureMessage; }
        private set
        {
            if (_detailFailureMessage == value) return;
            _detailFailureMessage = value;
            RaisePropertyChanged("DetailFailureMessage");
            RaisePropertyChanged("HasDetailFailure");
        }
    }

    /// <summary>是否有失败信息。</summary>
    public bool HasDetailFailure => !string.IsNullOrWhiteSpace(DetailFailureMessage);

    /// <summary>
    /// Finds the task in the current Tasks by case-insensitive id and does nothing for a blank or
    /// unknown id. It then opens the detail in a loading state, fetches the server detail and fills
    /// the detail properties.
    /// </summary>
    public async Task LoadDetailAsync(string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId))
            return;

        var item = Tasks?.FirstOrDefault(t => string.Equals(t.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
        if (item == null)
            return;

        // The old detail state is cleared before selecting, so IsDetailDataLoading is true the
        // moment the detail opens.
        DetailInputSections = null;
        DetailResultUrl = null;
        DetailFailureMessage = null;
        RaisePropertyChanged("ShowContent");
        RaisePropertyChanged("ShowPagination");

        SelectedTask = item;
        RaisePropertyChanged("IsDetailDataLoading");

        // The fetch time is measured so the loading state stays visible for at least 500 ms. For
        // example, a fetch of 120 ms is followed by a 380 ms delay.
        var startTime = DateTime.UtcNow;
        var result = await _service.GetTaskDetailAsync(taskId).ConfigureAwait(true);
        var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;

        if (elapsed < 500)
        {
            await Task.Delay(500 - (int)elapsed).ConfigureAwait(true);
        }

        // If the user went back or picked another task during the await, this result is stale and
        // is dropped.
        if (!ReferenceEquals(SelectedTask, item))
            return;

        if (result == null)
        {
            // An empty list rather than null ends the loading state while the failure message is
            // shown.
            DetailInputSections = new List<TaskInputSectionDto>();
            RaisePropertyChanged("IsDetailDataLoading");
            DetailFailureMessage = "加载详情失败，请重试";
            ShowToast("加载详情失败，请重试", isError: true, durationMs: 3000);
            return;
        }

        // The item is updated in place with server data, and its input sections then feed the
        // detail view.
        item.ApplyServerDetail(result);
        DetailInputSections = result.Input?.Sections;
        RaisePropertyChanged("IsDetailDataLoading");

        // PrimaryUrl is preferred over PreviewUrl; when neither exists, the result and import
        // button stay hidden.
        DetailResultUrl = result.Result?.PrimaryUrl ?? result.Result?.PreviewUrl;
        DetailFailureMessage = result.Failure?.Message;

        // SelectedTask is re-raised because the item changed in place and its reference is the
        // same, so the setter would not notify.
        RaisePropertyChanged("SelectedTask");
        RaisePropertyChanged("CanRegenerate");
        RaisePropertyChanged("ShowRegenerateButton");
        RaisePropertyChanged("ShowContent");
        RaisePropertyChanged("ShowPagination");
    }

    /// <summary>
    /// Returns to the list by clearing the selection and all detail data, then re-raises the
    /// list-visibility properties that depend on IsDetailOpen.
    /// </summary>
    public void ClearSelection()
    {
        SelectedTask = null;
        DetailInputSections = null;
        DetailResultUrl = null;
        DetailFailureMessage = null;
        RaisePropertyChanged("ShowContent");
        RaisePropertyChanged("ShowPagination");
        RaisePropertyChanged("IsEmpty");
    }

    private RelayCommand _backToListCommand;

    /// <summary>
    /// 返回列表命令
    /// </summary>
    public RelayCommand BackToListCommand
    {
        get { return _backToListCommand ?? (_backToListCommand = new RelayCommand(ClearSelection)); }
    }

    #endregion

    #region 导入功能

    private bool _isImporting;
    private double _importProgress;
    private RelayCommand _importDetailResultCommand;

    /// <summary>是否正在导入。</summary>
    public bool IsImporting
    {
        get { return _isImporting; }
        private set
        {
            if (_isImporting == value) return;
            _isImporting = value;
            RaisePropertyChanged("IsImporting");
            RaisePropertyChanged("ShowImportButton");
        }
    }

    /// <summary>导入进度 0-100。</summary>
    public double ImportProgress
    {
        get { return _importProgress; }
        private set
        {
            // Changes smaller than 0.5 are ignored to limit notifications; for example, going from
            // 10 to 10.3 raises nothing.
            if (System.Math.Abs(_importProgress - value) < 0.5)
            {
                return;
            }
            _importProgress = value;
            RaisePropertyChanged("ImportProgress");
            RaisePropertyChanged("ImportProgressText");
        }
    }

    /// <summary>导入进度文本。</summary>
    public string ImportProgressText
    {
        // Shows "0%" at or below zero, a completion label at 100 or more, and otherwise one
        // decimal place; for example, 42.37 shows as 42.4%.
        get
        {
            if (ImportProgress <= 0)
                return "0%";
            if (ImportProgress >= 100)
                return "完成";
            return $"{ImportProgress:F1}%";
        }
    }

    /// <summary>是否显示导入按钮。</summary>
    public bool ShowImportButton => !IsImporting && HasDetailResult;

    public RelayCommand ImportDetailResultCommand
    {
        // The lambda discards the returned Task, so ImportDetailResultAsync catches its own
        // exceptions.
        get { return _importDetailResultCommand ?? (_importDetailResultCommand = new RelayCommand(() => ImportDetailResultAsync())); }
    }

    /// <summary>详情页「导入」：把详情里的结果导入到 CorelDRAW。</summary>
    private async Task ImportDetailResultAsync()
    {
        var task = SelectedTask;
        // IsImporting blocks a second import from starting while one is running, and also hides
        // the import button.
        if (IsImporting || task == null || !HasDetailResult)
            return;

        IsImporting = true;
        ImportProgress = 0;
        try
        {
            // The progress callback writes ImportProgress, and ConfigureAwait(true) resumes on the
            // captured context for the toast and the flag reset.
            bool imported = await TaskItemViewModel.ImportResultAsync(task.TaskId, DetailResultUrl, p => ImportProgress = p).ConfigureAwait(true);
            ShowToast(imported ? "已导入到画布" : "导入失败，请确认已打开 CorelDRAW 文档", isError: !imported, durationMs: 2500);
        }
        catch (Exception ex)
        {
            ShowToast("导入失败: " + ex.Message, isError: true, durationMs: 3000);
        }
        finally
        {
            // Resetting in finally brings the import button back even after an exception.
            IsImporting = false;
        }
    }

    #endregion

    #region 页码翻页

    private List<PageItem> _pageMarkers;

    /// <summary>
    /// These read straight from the service; their notifications are raised only in
    /// PostRefreshUiUpdate.
    /// </summary>
    public int CurrentPage => _service.CurrentPage;
    public int TotalPages => _service.TotalPages;
    public bool HasNextPage => _service.HasNextPage;
    public bool HasPreviousPage => _service.HasPreviousPage;
    /// <summary>
    /// The pager is shown only when there is more than one page.
    /// </summary>
    public bool HasPagination => TotalPages > 1;

    public List<PageItem> PageMarkers
    {
        get { return _pageMarkers; }
        private set
        {
            _pageMarkers = value;
            RaisePropertyChanged("PageMarkers");
        }
    }

    /// <summary>
    /// Shows every page when there are seven or fewer. Otherwise it always produces seven markers:
    /// the first page, the last page, a window around the current page, and default PageItem
    /// entries as ellipses.
    /// </summary>
    private void RebuildPageMarkers()
    {
        var totalPages = TotalPages;
        var currentPage = CurrentPage;

        if (totalPages <= 0)
        {
            PageMarkers = new List<PageItem>();
            return;
        }

        var markers = new List<PageItem>();

        if (totalPages <= 7)
        {
            for (var i = 1; i <= totalPages; i++)
            {
                markers.Add(new PageItem { PageNumber = i, IsCurrent = (i == currentPage) });
            }
        }
        else if (currentPage <= 4)
        {
            // Current page near the start: with 10 pages and current page 3, the result is 1 2 3 4
            // 5 … 10.
            for (var i = 1; i <= 5; i++)
            {
                markers.Add(new PageItem { PageNumber = i, IsCurrent = (i == currentPage) });
            }
            markers.Add(new PageItem()); // ellipsis
            markers.Add(new PageItem { PageNumber = totalPages, IsCurrent = false });
        }
        else if (currentPage >= totalPages - 3)
        {
            // Current page near the end: with 10 pages and current page 8, the window starts at
            // totalPages - 4, giving 1 … 6 7 8 9 10.
            markers.Add(new PageItem { PageNumber = 1, IsCurrent = false });
            markers.Add(new PageItem()); // ellipsis
            for (var i = totalPages - 4; i <= totalPages; i++)
            {
                markers.Add(new PageItem { PageNumber = i, IsCurrent = (i == currentPage) });
            }
        }
        else
        {
            // Current page in the middle: with 10 pages and current page 5, the result is 1 … 4 5
            // 6 … 10.
            markers.Add(new PageItem { PageNumber = 1, IsCurrent = false });
            markers.Add(new PageItem()); // ellipsis
            for (var i = currentPage - 1; i <= currentPage + 1; i++)
            {
                markers.Add(new PageItem { PageNumber = i, IsCurrent = (i == currentPage) });
            }
            markers.Add(new PageItem()); // ellipsis
            markers.Add(new PageItem { PageNumber = totalPages, IsCurrent = false });
        }

        PageMarkers = markers;
    }

    #endregion

    #region 命令

    private RelayCommand _refreshCommand;
    private RelayCommand _nextPageCommand;
    private RelayCommand _previousPageCommand;
    private RelayCommand<string> _goToPageCommand;

    public RelayCommand RefreshCommand
    {
        get { return _refreshCommand ?? (_refreshCommand = new RelayCommand(() => RefreshAsync())); }
    }

    public RelayCommand NextPageCommand
    {
        get { return _nextPageCommand ?? (_nextPageCommand = new RelayCommand(NextPage)); }
    }

    public RelayCommand PreviousPageCommand
    {
        get { return _previousPageCommand ?? (_previousPageCommand = new RelayCommand(PreviousPage)); }
    }

    public RelayCommand<string> GoToPageCommand
    {
        // The parameter arrives as a string; non-numeric values are ignored, and the load runs
        // without being awaited.
        get { return _goToPageCommand ?? (_goToPageCommand = new RelayCommand<string>((page) =>
        {
            if (int.TryParse(page, out var pageNumber))
            {
                _ = LoadPageAsync(pageNumber);
            }
        })); }
    }

    #endregion

    #region 私有辅助方法

    /// <summary>
    /// Loads the first page and sets HasLoaded in every outcome, so the first-load spinner always
    /// ends. A LoginRequiredException counts as loaded but not an error, while any other exception
    /// sets the error state and shows a toast.
    /// </summary>
    public async Task ReloadTaskCenterAsync()
    {
        HasError = false;
        ErrorMessage = null;

        try
        {
            // Because of ConfigureAwait(false), the code after this await may run on a background
            // thread, which is why the final notifications below are marshalled.
            await _service.LoadFirstPageAsync().ConfigureAwait(false);
            HasLoaded = true;
            PostRefreshUiUpdate();
        }
        catch (LoginRequiredException)
        {
            HasLoaded = true;
        }
        catch (Exception ex)
        {
            LocalLogger.Error(LogFeatures.UI, "加载任务列表失败: " + ex.Message, string.Empty, 0);
            HasError = true;
            ErrorMessage = ex.Message ?? "加载失败";
            HasLoaded = true;
            ShowToast("加载失败", isError: true, durationMs: 3000);
        }

        // The load-state notifications are sent to the dispatcher thread when this continuation is
        // running elsewhere.
        var dispatcher = _dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(RaiseLoadStateChanged), DispatcherPriority.Background);
        }
        else
        {
            RaiseLoadStateChanged();
        }
    }

    /// <summary>
    /// Clears the error state and runs the same reload as ReloadTaskCenterAsync.
    /// </summary>
    public Task RefreshAsync()
    {
        HasError = false;
        ErrorMessage = null;
        return ReloadTaskCenterAsync();
    }

    private async Task LoadPageAsync(int pageNumber)
    {
        // Pages below 1 are rejected, but the upper bound applies only once TotalPages is known.
        // For example, with TotalPages 0, page 9 is still requested.
        if (pageNumber < 1 || (TotalPages > 0 && pageNumber > TotalPages))
            return;

        HasError = false;
        ErrorMessage = null;

        try
        {
            // ConfigureAwait(true) keeps PostRefreshUiUpdate on the captured context.
            await _service.LoadPageAsync(pageNumber).ConfigureAwait(true);
            PostRefreshUiUpdate();
        }
        catch (LoginRequiredException)
        {
        }
        catch (Exception ex)
        {
            HasError = true;
            ErrorMessage = ex.Message ?? "加载失败";
            ShowToast("加载失败", isError: true, durationMs: 3000);
        }
    }

    private void PostRefreshUiUpdate()
    {
        RebuildPageMarkers();
        RaisePropertyChanged("CurrentPage");
        RaisePropertyChanged("TotalPages");
        RaisePropertyChanged("HasNextPage");
        RaisePropertyChanged("HasPreviousPage");
        RaisePropertyChanged("HasPagination");
        RaisePropertyChanged("ShowPagination");

        // Makes WPF re-query CanExecute, so command-bound buttons reflect the new paging state.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    private void NextPage()
    {
        if (!HasNextPage) return;
        // The next page is computed from the service's CurrentPage at the time of the call.
        _ = LoadPageAsync(CurrentPage + 1);
    }

    private void PreviousPage()
    {
        if (!HasPreviousPage) return;
        _ = LoadPageAsync(CurrentPage - 1);
    }

    #endregion

    #region 重新生成功能

    /// <summary>
    /// False when no task is selected.
    /// </summary>
    public bool CanRegenerate => SelectedTask?.CanRegenerate ?? false;

    private bool _isRegenerating;
    private RelayCommand _regenerateCommand;

    /// <summary>是否正在重新生成中。</summary>
    public bool IsRegenerating
    {
        get { return _isRegenerating; }
        private set
        {
            if (_isRegenerating == value) return;
            _isRegenerating = value;
            RaisePropertyChanged("IsRegenerating");
            RaisePropertyChanged("ShowRegenerateButton");
        }
    }

    /// <summary>是否显示重新生成按钮。</summary>
    public bool ShowRegenerateButton => CanRegenerate && !IsRegenerating;

    public RelayCommand RegenerateCommand
    {
        get { return _regenerateCommand ?? (_regenerateCommand = new RelayCommand(() => RegenerateAsync())); }
    }

    /// <summary>
    /// Requests regeneration of the selected task, with IsRegenerating blocking repeat requests and
    /// hiding the button meanwhile.
    /// </summary>
    private async Task RegenerateAsync()
    {
        if (SelectedTask == null || IsRegenerating)
            return;

        IsRegenerating = true;

        try
        {
            var result = await _service.RegenerateTaskAsync(SelectedTask.TaskId).ConfigureAwait(true);

            if (result != null)
            {
                ShowToast("重新生成请求已提交", isError: false, durationMs: 2500);
                // On success, it returns to the list and reloads the current page so the list
                // shows the task's new state.
                ClearSelection();
                await _service.ReloadCurrentPageAsync().ConfigureAwait(true);
            }
            else
            {
                ShowToast("重新生成失败，请稍后重试", isError: true, durationMs: 3000);
            }
        }
        catch (Exception ex)
        {
            ShowToast("重新生成出错: " + ex.Message, isError: true, durationMs: 3000);
        }
        finally
        {
            IsRegenerating = false;
        }
    }

    #endregion

    #region Toast / 弹窗

    /// <summary>
    /// Marshals to the dispatcher thread when needed; any exception from showing the toast is
    /// swallowed.
    /// </summary>
    private void ShowToast(string message, ToastKind kind, int durationMs)
    {
        void Show()
        {
            try
            {
                ToastNotifier.ShowToast(IntPtr.Zero, message, kind, durationMs);
            }
            catch
            {
            }
        }

        if (_dispatcher != null && !_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke((Action)Show);
            return;
        }
        Show();
    }

    private void ShowToast(string message, bool isError, int durationMs)
    {
        // Maps the error flag to a toast kind through ToastTone.FromIsError.
        ShowToast(message, ToastTone.FromIsError(isError), durationMs);
    }

    #endregion
}
