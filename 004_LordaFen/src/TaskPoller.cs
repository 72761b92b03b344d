/*
 * Keeps a UI-bound list of server tasks in step with the server and reports when tracked tasks
 * finish. LoadPageAsync fetches a page of eight tasks, replaces the rows and copies the server's
 * counts, while a 10-second DispatcherTimer drives PollOnceAsync to recheck pending task ids and
 * reconcile the current page in place. TrackPendingTask and TrackImportContext add ids to the
 * pending set, and PollTasks then starts or stops the timer through TaskPollPolicy. When a pending
 * id reaches a terminal state it is removed and every listener registered with
 * AddTaskStatusListener is called once with its state and any result URLs. All collection and
 * timer work is routed to the dispatcher captured when the single instance is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using LordaFen.Common;
using LordaFen.Common.Models.DTOs;
using LordaFen.ViewModels.Tasks;
using DrareriaInterface.Cdr.Models;
using SilverUtil.Logging;

/// <summary>
/// 任务中心 ViewModel(服务端任务 + 轮询状态机)
/// </summary>
/// <remarks>
/// 职责:
///   - 任务列表的分页加载(8 条/页)
///   - 同步处理中/已完成/异常三个统计数字
///   - 10s 定时刷新当前页,并检查已跟踪任务是否进入终态
/// </remarks>
internal sealed class TaskPoller : ViewModelBase, IDisposable
{
    /// <summary>
    /// Shared instance, built lazily by GetInstance.
    /// </summary>
    private static TaskPoller instance;

    private readonly ObservableCollection<TaskItemViewModel> tasks;
    private readonly Dispatcher dispatcher;
    private readonly ProxyRequestSender2 requestSender;
    private readonly TaskCenterState taskCenterState;

    /// <summary>
    /// Values are stored as object so GetImportContext&lt;T&gt; can hand back whichever context
    /// type the caller expects; guarded by locking the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, object> importContexts = new Dictionary<string, object>();
    /// <summary>
    /// Ids of the server rows on the page shown, rebuilt from scratch on every load and poll, so
    /// HasServerTasks reflects only that page.
    /// </summary>
    private readonly HashSet<string> serverTaskIds;
    private readonly HashSet<string> completedTaskIds;
    /// <summary>
    /// Ids waiting for a terminal state; any thread may touch it, so every access locks the set.
    /// </summary>
    private readonly HashSet<string> pendingTaskIds = new HashSet<string>();

    private bool isLoading;
    private int currentPage;
    /// <summary>
    /// These four counts are copied from the server response, not computed from the rows held in
    /// tasks.
    /// </summary>
    private int totalServerTasks;
    private int processingCount;
    private int completedCount;
    private int failedCount;
    private DispatcherTimer pollTimer;
    /// <summary>
    /// Changed only through the compare-and-swap loops below, never assigned directly.
    /// </summary>
    private Action<string, TaskRunState, IReadOnlyList<TaskResultItem>> taskStatusChanged;

    private TaskPoller()
    {
        // Captures the calling thread's dispatcher, so the constructor must run on the UI thread
        // for later marshalling to reach it.
        dispatcher = Dispatcher.CurrentDispatcher;
        tasks = new ObservableCollection<TaskItemViewModel>();
        requestSender = new ProxyRequestSender2();
        taskCenterState = TaskCenterState.GetInstance();
        serverTaskIds = new HashSet<string>();
        completedTaskIds = new HashSet<string>();

        LocalLogger.Info(StringTable.bgg(-533172230), string.Format(StringTable.bgg(-533176018), dispatcher.Thread.ManagedThreadId));
    }

    public void AddTaskStatusListener(Action<string, TaskRunState, IReadOnlyList<TaskResultItem>> handler)
    {
        Action<string, TaskRunState, IReadOnlyList<TaskResultItem>> current;
        Action<string, TaskRunState, IReadOnlyList<TaskResultItem>> combined;
        // Retries until no other thread swapped the delegate between the read and the exchange, so
        // concurrent adds are never lost.
        do
        {
            current = taskStatusChanged;
            combined = (Action<string, TaskRunState, IReadOnlyList<TaskResultItem>>)Delegate.Combine(current, handler);
        } while (System.Threading.Interlocked.CompareExchange(ref taskStatusChanged, combined, current) != current);
    }

    public void RemoveTaskStatusListener(Action<string, TaskRunState, IReadOnlyList<TaskResultItem>> handler)
    {
        Action<string, TaskRunState, IReadOnlyList<TaskResultItem>> current;
        Action<string, TaskRunState, IReadOnlyList<TaskResultItem>> remaining;
        // Same lock-free retry as AddTaskStatusListener; removing a handler that was never added
        // leaves the chain unchanged.
        do
        {
            current = taskStatusChanged;
            remaining = (Action<string, TaskRunState, IReadOnlyList<TaskResultItem>>)Delegate.Remove(current, handler);
        } while (System.Threading.Interlocked.CompareExchange(ref taskStatusChanged, remaining, current) != current);
    }

    public void TrackPendingTask(string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId)) return;

        lock (pendingTaskIds)
        {
            // A duplicate id returns here without logging or re-evaluating the timer.
            if (!pendingTaskIds.Add(taskId)) return;
        }

        LocalLogger.Info(StringTable.bgg(-533172230), StringTable.bgg(-533175823) + taskId);
        PollTasks();
    }

    public void PollTasks()
    {
        // Marshals to the captured dispatcher so pollTimer is only read and written on that
        // thread.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(PollTasks));
            return;
        }

        int pending;
        lock (pendingTaskIds) pending = pendingTaskIds.Count;

        // The decision depends on whether the task center is open and on how many ids are pending,
        // so tracking a task can keep polling alive while the center is closed.
        if (TaskPollPolicy.ShouldPoll(taskCenterState.IsTaskCenterOpen, pending))
            StartPollTimer();
        else
            StopPollTimer();
    }

    /// <summary>
    /// A row counts as pollable only if it came from the server and its classified status is not
    /// terminal.
    /// </summary>
    private static bool IsPollableTask(TaskItemViewModel task)
        => task != null && task.IsServerTask && !TaskPollPolicy.IsTerminal(TaskPollPolicy.Classify(task.SemanticStatus));

    private async Task CheckPendingTasksAsync()
    {
        string[] taskIds;
        // Copies the ids under the lock so the network awaits below run without holding it and a
        // concurrent TrackPendingTask cannot disturb the loop.
        lock (pendingTaskIds)
        {
            if (pendingTaskIds.Count == 0) return;
            taskIds = new string[pendingTaskIds.Count];
            pendingTaskIds.CopyTo(taskIds);
        }

        foreach (var taskId in taskIds)
        {
            var remote = await GetTaskDetailAsync(taskId).ConfigureAwait(true);
            // A failed or empty lookup leaves the id pending, so it is retried on the next tick.
            if (remote == null) continue;

            var status = TaskPollPolicy.Classify(remote.SemanticStatus);
            if (!TaskPollPolicy.IsTerminal(status)) continue;

            lock (pendingTaskIds)
            {
                // Only the pass that actually removes the id goes on, so listeners hear about each
                // task at most once.
                if (!pendingTaskIds.Remove(taskId)) continue;
            }

            LocalLogger.Info(StringTable.bgg(-533172230), StringTable.bgg(-533176171)
                + taskId + StringTable.bgg(-533175945) + status);

            // Result items are built only for success; failed or other terminal states pass null.
            var results = status == TaskRunState.Succeeded
                ? BuildResultItems(remote.Result)
                : null;

            // A throwing listener is logged and the loop moves on to the remaining ids.
            try
            {
                var handler = taskStatusChanged;
                handler?.Invoke(taskId, status, results);
            }
            catch (Exception handlerEx)
            {
                LocalLogger.Error(StringTable.bgg(-533172230), StringTable.bgg(-533175940) + handlerEx.Message);
            }
        }
    }

    /// <summary>
    /// Collects every artifact with a non-blank URL; PrimaryUrl is used only when no artifact
    /// qualified, and an empty result comes back as null rather than an empty list.
    /// </summary>
    private static IReadOnlyList<TaskResultItem> BuildResultItems(TaskResultDetailDto detail)
    {
        if (detail == null) return null;
        var items = new List<TaskResultItem>();
        if (detail.Artifacts != null)
        {
            foreach (var artifact in detail.Artifacts)
            {
                if (artifact == null || string.IsNullOrWhiteSpace(artifact.Url)) continue;
                items.Add(new TaskResultItem { Role = artifact.Role, Url = artifact.Url });
            }
        }

        if (items.Count == 0 && !string.IsNullOrWhiteSpace(detail.PrimaryUrl))
            items.Add(new TaskResultItem { Role = null, Url = detail.PrimaryUrl });

        return items.Count == 0 ? null : items;
    }

    /// <summary>
    /// The instance captures Dispatcher.CurrentDispatcher as the UI dispatcher, so it is created on
    /// the toolbox's UI thread even when a worker thread asks first.
    /// </summary>
    public static TaskPoller GetInstance()
    {
        // The lookup happens only while no instance exists; once one does, ui is null and the
        // instance is returned on any thread.
        Dispatcher ui = instance == null ? LordaFen.Views.CoraToolBoxView.Current?.Dispatcher : null;
        if (ui != null && !ui.CheckAccess())
        {
            // Re-enters synchronously on the view's thread so the constructor captures that
            // dispatcher; if no view exists yet the instance is built on the caller's thread.
            return ui.Invoke(new Func<TaskPoller>(GetInstance));
        }
        return instance ?? (instance = new TaskPoller());
    }

    public void Dispose()
    {
        // Stops the timer first so no tick runs against the sets while they are being cleared.
        StopPollTimer();

        lock (importContexts) importContexts.Clear();
        lock (completedTaskIds) completedTaskIds.Clear();
        serverTaskIds.Clear();

        LocalLogger.Info(StringTable.bgg(-533172230), string.Format(StringTable.bgg(-533175834), dispatcher.Thread.ManagedThreadId));
    }

    public ObservableCollection<TaskItemViewModel> Tasks => tasks;

    public bool IsLoading
    {
        get { return isLoading; }
        private set
        {
            if (isLoading == value) return;
            isLoading = value;
            RaisePropertyChanged(StringTable.bgg(-533175871));
        }
    }

    public bool HasServerTasks => serverTaskIds.Count > 0;
    public int CurrentPage => currentPage;

    public int TotalServerTasks => totalServerTasks;
    public int ServerProcessingCount => processingCount;
    public int ServerCompletedCount => completedCount;
    public int ServerFailedCount => failedCount;

    /// <summary>
    /// Eight rows per page, e.g. 17 tasks gives ceil(17 / 8.0) = 3 pages, and 0 tasks gives 0
    /// pages.
    /// </summary>
    public int TotalPages => totalServerTasks <= 0 ? 0 : (int)Math.Ceiling(totalServerTasks / 8.0);
    public bool HasNextPage => currentPage < TotalPages;
    public bool HasPreviousPage => currentPage > 1;

    public Task LoadFirstPageAsync() => LoadPageAsync(1);

    public async Task LoadPageAsync(int page)
    {
        // Overlapping loads are dropped rather than queued.
        if (IsLoading) return;
        if (page < 1) return;
        // While the total is still 0 (nothing loaded yet) any page of 1 or more is allowed
        // through; afterwards pages past TotalPages are refused.
        if (totalServerTasks > 0 && page > TotalPages) return;

        IsLoading = true;
        // Set before the request, so the poll timer refreshes this page from now on.
        currentPage = page;

        var previousTotal = totalServerTasks;
        var previousProcessing = processingCount;
        var previousCompleted = completedCount;
        var previousFailed = failedCount;
        var requestStartedUtc = DateTime.UtcNow;

        try
        {
            // ConfigureAwait(false) means the code below can run off the UI thread, which is why
            // the collection is only changed through InvokeOnDispatcherAsync.
            var response = await requestSender.GetTasksAsync(page, 8).ConfigureAwait(false);

            // An empty page 1 means the user has no tasks, so the counts are zeroed and the server
            // rows dropped. An empty later page changes nothing, and the current rows stay.
            if (response?.Items == null || response.Items.Count == 0)
            {
                if (page == 1)
                {
                    totalServerTasks = 0;
                    processingCount = 0;
                    completedCount = 0;
                    failedCount = 0;
                    NotifyCountsChanged(previousTotal, previousProcessing, previousCompleted, previousFailed);

                    serverTaskIds.Clear();
                    await InvokeOnDispatcherAsync(() =>
                    {
                        // Only server rows are removed here; any other rows in the collection
                        // stay.
                        foreach (var stale in tasks.Where(t => t.IsServerTask).ToList())
                            tasks.Remove(stale);
                    });
                }
            }
            else
            {
                totalServerTasks = response.Total;
                processingCount = response.ProcessingCount;
                completedCount = response.CompletedCount;
                failedCount = response.FailedCount;
                NotifyCountsChanged(previousTotal, previousProcessing, previousCompleted, previousFailed);

                serverTaskIds.Clear();
                var items = new List<TaskItemViewModel>(response.Items.Count);
                foreach (var item in response.Items)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.TaskId)) continue;
                    var viewModel = TaskItemViewModel.FromServerItem(item, this);
                    serverTaskIds.Add(viewModel.TaskId);
                    items.Add(viewModel);
                }

                await InvokeOnDispatcherAsync(() =>
                {
                    // Replaces the whole collection, so rows are swapped in one dispatcher step.
                    tasks.Clear();
                    foreach (var item in items) tasks.Add(item);
                });

                var uiDispatcher = dispatcher;
                // Covers are requested only after the rows are in the collection and are loaded
                // through the UI dispatcher.
                foreach (var vm in items)
                    vm.LoadCoverImageAsync(uiDispatcher);
            }
        }
        finally
        {
            // Pads the call to at least 500 ms, e.g. a 120 ms request waits another 380 ms, so
            // IsLoading does not flicker; the padding also runs when the request throws.
            var elapsedMs = (DateTime.UtcNow - requestStartedUtc).TotalMilliseconds;
            if (elapsedMs < 500.0)
            {
                await Task.Delay(500 - (int)elapsedMs).ConfigureAwait(false);
            }

            IsLoading = false;
            // Raised even when the request failed, so bound pager and count displays re-read their
            // values.
            RaiseStatisticsChanged();
        }
    }

    public void TrackImportContext(string taskId, CdrImportContext context)
    {
        if (string.IsNullOrWhiteSpace(taskId)) return;
        // The id is tracked as pending even when no context is supplied.
        TrackPendingTask(taskId);
        if (context == null) return;
        // A later call for the same id replaces the stored context.
        lock (importContexts) importContexts[taskId] = context;
    }

    public T GetImportContext<T>(string taskId) where T : class
    {
        if (string.IsNullOrWhiteSpace(taskId)) return null;
        lock (importContexts)
        {
            // Returns null both when nothing is stored and when the stored context is of another
            // type.
            if (importContexts.TryGetValue(taskId, out var value) && value is T typed)
                return typed;
        }
        return null;
    }

    public void MarkTaskCompleted(string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId)) return;
        // Kept only locally and independent of server status; it is cleared only by Dispose.
        lock (completedTaskIds) completedTaskIds.Add(taskId);
    }

    public bool IsTaskCompleted(string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId)) return false;
        lock (completedTaskIds) return completedTaskIds.Contains(taskId);
    }

    public void StartPollTimer()
    {
        // Idempotent: a running timer is kept as is.
        if (pollTimer != null) return;

        // This DispatcherTimer constructor starts the timer at once, with the first tick 10
        // seconds later, on the captured dispatcher.
        pollTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(10),
            DispatcherPriority.Background,
            OnPollTimerTick,
            dispatcher);
    }

    public void StopPollTimer()
    {
        if (pollTimer == null) return;
        // Dropping the reference lets a later StartPollTimer build a fresh timer.
        pollTimer.Stop();
        pollTimer = null;
    }

    private async Task PollOnceAsync()
    {
        if (!dispatcher.CheckAccess())
        {
            // Re-runs the whole poll on the UI thread; ConfigureAwait(true) elsewhere in this
            // method keeps every continuation there, so tasks is changed directly.
            await dispatcher.InvokeAsync(PollOnDispatcherAsync).Task.ConfigureAwait(true);
            return;
        }

        // Pending ids are checked on every tick, even when the page below needs no refresh.
        await CheckPendingTasksAsync().ConfigureAwait(true);

        // With no unfinished server rows on the page the list request is skipped and the timer is
        // re-evaluated, which may stop it.
        if (!tasks.Any(IsPollableTask))
        {
            PollTasks();
            return;
        }

        try
        {
            var page = currentPage > 0 ? currentPage : 1;
            // Always refreshes the page the user is on, with the same page size as LoadPageAsync.
            var response = await requestSender.GetTasksAsync(page, 8).ConfigureAwait(true);

            if (response?.Items == null)
                return;

            var previousTotal = totalServerTasks;
            var previousProcessing = processingCount;
            var previousCompleted = completedCount;
            var previousFailed = failedCount;

            totalServerTasks = response.Total;
            processingCount = response.ProcessingCount;
            completedCount = response.CompletedCount;
            failedCount = response.FailedCount;

            // Raises the same four property names that close RaiseStatisticsChanged, so count
            // bindings refresh on every successful poll even when NotifyCountsChanged finds no
            // change.
            RaisePropertyChanged(StringTable.bgg(-533176300));
            RaisePropertyChanged(StringTable.bgg(-533176307));
            RaisePropertyChanged(StringTable.bgg(-533176087));
            RaisePropertyChanged(StringTable.bgg(-533176122));

            NotifyCountsChanged(previousTotal, previousProcessing, previousCompleted, previousFailed);

            // A repeated TaskId makes ToDictionary throw; the catch below logs it and the rows are
            // not reconciled on that tick, though the counts above are already updated.
            var latestItems = response.Items
                .Where(i => i != null && !string.IsNullOrWhiteSpace(i.TaskId))
                .ToDictionary(i => i.TaskId);
            var existingServerTasks = tasks
                .Where(i => i.IsServerTask)
                .ToList();
            var existingTasks = existingServerTasks
                .ToDictionary(i => i.TaskId);

            // Drops server rows that have left this page; an empty Items list removes them all.
            foreach (var existingTask in existingServerTasks)
            {
                if (!latestItems.ContainsKey(existingTask.TaskId))
                    tasks.Remove(existingTask);
            }

            serverTaskIds.Clear();
            var targetIndex = 0;

            // Walks the response in server order, updating or moving an existing row, or inserting
            // a new one, at targetIndex. E.g. rows [A, B] with response [C, A]: B is removed, C is
            // inserted at 0, and A is already at index 1, so it stays.
            foreach (var item in response.Items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.TaskId))
                    continue;

                serverTaskIds.Add(item.TaskId);

                if (existingTasks.TryGetValue(item.TaskId, out var current))
                {
                    // Existing view models are updated in place rather than replaced, so their
                    // state and bindings survive the refresh.
                    current.ApplyPollFromList(item);

                    var currentIndex = tasks.IndexOf(current);
                    if (currentIndex >= 0 && currentIndex != targetIndex)
                        tasks.Move(currentIndex, targetIndex);
                }
                else
                {
                    var vm = TaskItemViewModel.FromServerItem(item, this);

                    if (targetIndex < tasks.Count)
                        tasks.Insert(targetIndex, vm);
                    else
                        tasks.Add(vm);

                    var uiDispatcher = dispatcher;
                    vm.LoadCoverImageAsync(uiDispatcher);
                }

                targetIndex++;
            }

            // Re-evaluates the timer after reconciliation, so it can stop once nothing is left to
            // follow.
            PollTasks();
        }
        catch (Exception ex)
        {
            LocalLogger.Error(StringTable.bgg(-533172230), StringTable.bgg(-533176130) + ex.Message);
        }
    }

    private void NotifyCountsChanged(int previousTotal, int previousProcessing, int previousCompleted, int previousFailed)
    {
        // The task center state is told only when at least one of the four counts differs from its
        // value before the request.
        if (totalServerTasks == previousTotal && processingCount == previousProcessing && completedCount == previousCompleted && failedCount == previousFailed)
            return;

        // Failures here are swallowed so a problem in the shared state cannot abort a load or a
        // poll.
        try
        {
            taskCenterState.MarkCountsChanged();
        }
        catch
        {
        }
    }

    private void RaiseStatisticsChanged()
    {
        RaisePropertyChanged(StringTable.bgg(-533175887));
        RaisePropertyChanged(StringTable.bgg(-533175897));
        RaisePropertyChanged(StringTable.bgg(-533175914));
        RaisePropertyChanged(StringTable.bgg(-533175932));
        RaisePropertyChanged(StringTable.bgg(-533176300));
        RaisePropertyChanged(StringTable.bgg(-533176307));
        RaisePropertyChanged(StringTable.bgg(-533176087));
        RaisePropertyChanged(StringTable.bgg(-533176122));
    }

    private Task InvokeOnDispatcherAsync(Action action)
    {
        if (action == null)
            return Task.FromResult(0);

        // On the UI thread the action runs inline and a completed task is returned.
        if (dispatcher.CheckAccess())
        {
            action();
            return Task.FromResult(0);
        }

        var tcs = new TaskCompletionSource<object>();
        // Otherwise the action is queued at Background priority, and the returned task finishes
        // when it has run, carrying any exception back to the awaiter.
        dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                action();
                tcs.SetResult(null);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        }), DispatcherPriority.Background);
        return tcs.Task;
    }

    private async void OnPollTimerTick(object sender, EventArgs e)
    {
        await PollOnceAsync().ConfigureAwait(false);
    }

    private Task PollOnDispatcherAsync() => PollOnceAsync();

    /// <summary>
    /// Returns null for a blank id or for any failed request after logging it, so callers cannot
    /// tell a missing task from a network error.
    /// </summary>
    public async Task<UserTaskDetailDto> GetTaskDetailAsync(string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId)) return null;

        try
        {
            var remote = await requestSender.GetTaskDetailAsync(taskId).ConfigureAwait(false);
            return remote;
        }
        catch (Exception ex)
        {
            LocalLogger.Error(StringTable.bgg(-533172230), StringTable.bgg(-533176265) + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 重生任务
    /// </summary>
    public async Task<RegenerateResponseDto> RegenerateTaskAsync(string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId)) return null;
        try
        {
            // As with GetTaskDetailAsync, an exception is logged and turned into a null result.
            var response = await requestSender.RegenerateTaskAsync(taskId).ConfigureAwait(false);

            return response;
        }
        catch (Exception ex)
        {
            LocalLogger.Error(StringTable.bgg(-533172230), StringTable.bgg(-533175991) + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Before any page has been loaded currentPage is 0, so page 1 is loaded instead.
    /// </summary>
    public Task ReloadCurrentPageAsync() => LoadPageAsync(currentPage > 0 ? currentPage : 1);
}
