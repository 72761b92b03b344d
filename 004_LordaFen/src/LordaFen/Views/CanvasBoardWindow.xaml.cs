using DrareriaShared.UI.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LordaFen.Common;
using LordaFen.Controls.CanvasBoard;
using LordaFen.Services;
using LordaFen.Services.CanvasBoard;
using LordaFen.Utils;
using DrareriaShared.UI.Controls;
using Dialogs;
using Microsoft.Win32;
using SilverUtil.Logging;

namespace LordaFen.Views
{
    /// <summary>
    /// 画布编辑器独立大窗口. 单例 ShowOrActivate 复用.
    /// </summary>
    public partial class CanvasBoardWindow : DrareriaShared.UI.Controls.SelroNexDialogBase
    {
        /// <summary>
        /// Win32 message id for WM_GETMINMAXINFO. WndProc handles only this message, to keep a
        /// maximized borderless window inside the monitor's work area.
        /// </summary>
        private const int WmGetMinMaxInfo = 0x0024;
        /// <summary>
        /// MonitorFromWindow flag meaning "nearest monitor". With it the call returns a monitor
        /// even when the window lies off-screen.
        /// </summary>
        private const int MonitorDefaultToNearest = 2;

        /// <summary>
        /// Debounce interval. ScheduleAutosave restarts the timer on every change, so a burst of
        /// edits produces one save one second after the last edit.
        /// </summary>
        private static readonly TimeSpan AutosaveDelay = TimeSpan.FromSeconds(1d);

        /// <summary>
        /// The single live window. It is set in ShowOrActivate right after Show and cleared in
        /// OnWindowClosed only while it still refers to the closing window.
        /// </summary>
        private static CanvasBoardWindow _instance;
        /// <summary>
        /// Board id handed to ShowOrActivate before the window has loaded. OpenInitialBoard reads
        /// it once and resets it to null, because the catalog only exists after load.
        /// </summary>
        private string _pendingOpenBoardId;
        /// <summary>
        /// Mutex guarding writes to the open board. It is held as long as the board stays open and
        /// is released by ReleaseWriterLock. _boardWriterLockId lets TryAcquireWriterLock reuse the
        /// same mutex when the same board is loaded again.
        /// </summary>
        private Mutex _boardWriterLock;
        private string _boardWriterLockId;
        /// <summary>
        /// Remains null until OpenInitialBoard constructs it. OpenBoard skips its existence check
        /// while it is null.
        /// </summary>
        private CanvasBoardCatalog _boardCatalog;
        /// <summary>
        /// View model bound as DataContext. It holds the object list, the board name, the current
        /// operation spec and its draft, and the flags the XAML binds to.
        /// </summary>
        private readonly CanvasBoardViewModel _wm = new CanvasBoardViewModel();
        /// <summary>
        /// Store of the open board, or null when no board is open. Saving, copying images into the
        /// board and planned result paths all require it.
        /// </summary>
        private CanvasBoardStore _store;
        /// <summary>
        /// Created lazily by ScheduleAutosave on the first change and reused afterwards.
        /// OnAutosaveTick stops it, so each start fires at most once.
        /// </summary>
        private DispatcherTimer _autosaveTimer;
        /// <summary>
        /// Set while ApplySnapshot adds the loaded objects, so any SceneChanged raised during
        /// loading does not schedule an autosave of a half-built scene.
        /// </summary>
        private bool _isLoadingBoard;
        /// <summary>画布不可写退化位: 加载失败时为 true, 跳过自动保存, 防止空快照覆盖原文件.</summary>
        private bool _storeFailedReadOnly;
        /// <summary>只读位: 未能取得画布写锁时为 true.</summary>
        private bool _boardReadOnly;
        /// <summary>
        /// Number of pastes made from the current canvas clipboard. PlanPaste uses it to place
        /// repeated pastes differently. It is reset on copy and whenever the system clipboard no
        /// longer matches.
        /// </summary>
        private int _pasteCount;
        /// <summary>
        /// Set once the window has closed. RecordPendingOne passes it to PendingRecordPolicy, so a
        /// remote task id that comes back after closing is not stamped on the dead scene.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Number of submits currently awaiting a result. BeginSubmit raises it and EndSubmit
        /// lowers it, never below zero. The submitting badge shows from it.
        /// </summary>
        private int _submittingCount;
        private WindowStateWatcher _stateWatcher;
        /// <summary>
        /// Collaborator that writes task results into placeholder objects. It is wired in the
        /// constructor to this window's path resolver, remote byte fetcher and pixel-size reader.
        /// </summary>
        private readonly PendingResultLanding _resultLanding;
        /// <summary>
        /// Bar and panel visibility from the last logged plan. LogPlanChange writes a log line only
        /// when one of them differs, not on every refresh.
        /// </summary>
        private bool _lastBarVisible;
        private bool _lastPanelVisible;
        /// <summary>
        /// Raised while RefreshMaskPanel sets the slider's range and value, so
        /// OnBrushSliderValueChanged does not push those programmatic values back into the session.
        /// </summary>
        private bool _syncingBrushSlider;
        /// <summary>
        /// Incremented for each shown toast. A toast's delayed fade-out runs only if its stamped
        /// generation is still the latest, so an older timer never hides a newer message.
        /// </summary>
        private int _toastGeneration;
        /// <summary>
        /// The spec and draft instances last pushed into paramsView. SyncParamsView compares them
        /// by reference and skips rebuilding the editor when both are unchanged.
        /// </summary>
        private OperationSpec _shownParamsSpec;
        private EditRequest _shownParamsDraft;
        /// <summary>
        /// Divider placed between the operation buttons and the send button.
        /// UpdateSelectionBarButtons hides it when no operation button is visible.
        /// </summary>
        private Border _operationSeparator;
        /// <summary>
        /// Cache flag for _panelSize. It is cleared whenever the panel's content, visibility or
        /// host height changes, and then MeasureMaskPanel measures again.
        /// </summary>
        private bool _panelSizeValid;
        private Size _panelSize;
        /// <summary>
        /// Host height at which _panelSize was measured. The initial -1 cannot match a real height,
        /// so the first PositionMaskPanel call always measures.
        /// </summary>
        private double _panelSizeHostHeight = -1d;
        /// <summary>
        /// Submitter that converts images with PngConverter.ToPng. The uploader and the final
        /// callback arguments are passed as null.
        /// </summary>
        private readonly EditSubmitter _submitter = new EditSubmitter(new Func<byte[], byte[]>(PngConverter.ToPng), StringTable.bgg(-533175100), (SilverUtil.FileUpload.IOssObjectPutter)null, (Func<int, Task>)null);
        /// <summary>
        /// Edit-flow state carried between refreshes. Only ApplyPlan replaces it, always with the
        /// plan's State.
        /// </summary>
        private CanvasEditState _editState = CanvasEditState.Initial;
        /// <summary>
        /// One entry per selection-bar button, in the order the buttons were added.
        /// BuildSelectionBarButtons fills it and UpdateSelectionBarButtons walks it.
        /// </summary>
        private readonly List<OperationButton> _operationButtons = new List<OperationButton>();

        /// <summary>
        /// user32 MonitorFromWindow. WndProc and GetMonitorWorkArea call it to find the monitor the
        /// window is on.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

        /// <summary>
        /// user32 GetMonitorInfo. The caller must set MonitorInfo.Size before the call, or the call
        /// fails.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        /// <summary>
        /// Private so that windows are only created through ShowOrActivate. Subscriptions made here
        /// to singletons and static hooks are undone by the Closed handlers.
        /// </summary>
        private CanvasBoardWindow()
        {
            // Must run first, because the named XAML elements (canvasSurface, boardList, maskPanel
            // and others) are null before it.
            InitializeComponent();
            // Undo and Redo go through commands, so the handlers can send them to the mask
            // document during a mask session and to the scene otherwise.
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, OnUndoExecuted, OnUndoCanExecute));
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, OnRedoExecuted, OnRedoCanExecute));
            // Restores the persisted backdrop choice before DataContext is set, so the first
            // binding pass already shows it.
            _wm.SelectedBackdropIndex = CanvasBoardOptions.IndexOf(ReadPersistedBackdrop());
            this.DataContext = _wm;
            // The landing helper receives delegates, not the window itself. It resolves target
            // paths, downloads remote results and reads pixel sizes through them.
            _resultLanding = new PendingResultLanding(
                new Func<ImageObject, string>(ResolveLandingPath),
                new PendingResultLanding.FetchBytesFunc(FetchRemoteBytes),
                new PendingResultLanding.TryReadPixelSizeFunc(TryReadPixelSize));
            // Buttons are built before any RefreshEditFlow runs, because UpdateSelectionBarButtons
            // only updates entries that already exist in _operationButtons.
            BuildSelectionBarButtons();
            if (boardList != null)
            {
                // Routes board-list opens through OpenBoard, which saves and resets the current
                // board before loading the new one.
                boardList.GetViewModel().OpenBoardRequested = OpenBoard;
            }
            // TaskPoller is a shared singleton. The listener added here is removed in
            // OnClosedRemoveTaskListener so a closed window stops receiving task updates.
            TaskPoller.GetInstance().AddTaskStatusListener(new Action<string, TaskRunState, IReadOnlyList<TaskResultItem>>(OnTaskStatusChanged));
            this.Closed += OnClosedRemoveTaskListener;
            // Static hook that the newest window overwrites. OnCanvasBoardSessionClosed clears it
            // only when it still points at this window.
            CanvasBoardEditingSession.BoardDeleted = OnBoardDeleted;
            this.Closed += OnCanvasBoardSessionClosed;
            // Scene, selection, viewport, bounds and size events all lead to RefreshEditFlow.
            // SceneChanged and viewport changes also schedule an autosave.
            canvasSurface.SceneChanged += OnSceneChanged;
            canvasSurface.SelectionChanged += OnSelectionChanged;
            canvasSurface.ViewportChanged += OnViewportChanged;
            canvasSurface.ActiveBoundsChanged += OnActiveBoundsChanged;
            canvasSurface.SizeChanged += OnCanvasSizeChanged;
            maskPanel.SizeChanged += OnMaskPanelSizeChanged;
            canvasSurface.MaskSessionChanged += OnMaskSessionChanged;
            if (paramsView != null)
                paramsView.Changed += OnParamsChanged;
            // A failure to reach the task-center state is logged and ignored, so the window still
            // opens without the notification indicator.
            try
            {
                TaskCenterState.GetInstance().PropertyChanged += OnTaskCenterPropertyChanged;
                _wm.HasTaskNotification = TaskCenterState.GetInstance().HasNotification;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533073649) + ex.Message, string.Empty, 0);
            }
            this.PreviewKeyDown += OnWindowPreviewKeyDown;
            this.ShowInTaskbar = true;
            this.StateChanged += OnWindowStateChanged;
            // The board is opened in OnWindowLoaded, after layout, because placing and centering
            // content needs the surface's real size.
            this.Loaded += OnWindowLoaded;
            this.Closed += OnWindowClosed;
        }

        /// <summary>
        /// Entry point for showing the editor. A non-null boardId opens that board. A call from a
        /// background thread is re-posted to the UI dispatcher and returns before anything is
        /// shown.
        /// </summary>
        public static void ShowOrActivate(string boardId = null)
        {
            Application app = Application.Current;
            // Without an Application there is no dispatcher to post to or own a window, so the
            // call does nothing.
            if (app == null)
            {
                return;
            }
            if (!app.Dispatcher.CheckAccess())
            {
                ActivateRequest request = new ActivateRequest();
                request.BoardId = boardId;
                // BeginInvoke queues the call asynchronously. ActivateRequest.Run calls back into
                // this method on the UI thread, carrying the same board id.
                app.Dispatcher.BeginInvoke(new Action(request.Run), new object[0]);
                return;
            }
            if (_instance != null)
            {
                try
                {
                    // A minimized window is restored first, otherwise the activation below would
                    // leave it hidden on the taskbar.
                    if (_instance.WindowState == WindowState.Minimized)
                    {
                        _instance.WindowState = WindowState.Normal;
                    }
                    if (!string.IsNullOrEmpty(boardId))
                    {
                        // On an existing window the board opens at once, with OpenBoard saving
                        // whatever board is currently open.
                        _instance.OpenBoard(boardId);
                    }
                    ActivateWindow(_instance);
                }
                catch (Exception ex)
                {
                    // Any failure while reusing the window is logged and swallowed. The caller
                    // gets no signal, and _instance stays as it was.
                    LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533073436) + ex.Message, string.Empty, 0);
                }
                return;
            }
            CanvasBoardWindow window = new CanvasBoardWindow();
            // A new window cannot open the board yet because the catalog is created on Loaded, so
            // the id is parked for OpenInitialBoard.
            window._pendingOpenBoardId = boardId;
            IntPtr owner = IntPtr.Zero;
            try
            {
                // The host window handle is used only for the startup placement. If it cannot be
                // obtained it stays IntPtr.Zero and placement gets no owner handle.
                owner = CdrServiceLocator.GetCurrentHostHandle();
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533073471) + ex.Message, string.Empty, 0);
            }
            WindowPlacement.SetupStartupLocation(window, owner);
            window.Show();
            // Recorded after Show, so a later call finds this window and activates it instead of
            // creating a second one.
            _instance = window;
            // Forces a layout pass before activation, so the window has its size and position when
            // it is brought forward.
            window.UpdateLayout();
            ActivateWindow(window);
        }

        /// <summary>
        /// Wraps the WPF Activate and Focus calls between two HostWindowBridge calls that bring the
        /// window to the foreground, and ignores a null window.
        /// </summary>
        private static void ActivateWindow(Window window)
        {
            if (window == null)
            {
                return;
            }
            HostWindowBridge.BringToForeground(window);
            window.Activate();
            window.Focus();
            HostWindowBridge.EnsureForeground(window);
        }

        /// <summary>
        /// Runs once after layout, in this order: attach the state watcher, seed the zoom text,
        /// object list and edit flow from the empty scene, apply the backdrop, and only then open
        /// the initial board.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            _stateWatcher = WindowStateWatcher.Attach(this);
            UpdateZoomText();
            SyncObjectList();
            RefreshEditFlow();
            canvasSurface.Backdrop = _wm.CurrentBackdrop;
            TryOpenInitialBoard();
        }

        /// <summary>
        /// Tears down per-window state: the task-center subscription, this board's editing-session
        /// entry, the canvas clipboard, the writer lock and the static instance.
        /// </summary>
        private void OnWindowClosed(object sender, EventArgs e)
        {
            try
            {
                // Removal from the shared task-center event is attempted even though adding may
                // have failed in the constructor. Errors are ignored.
                TaskCenterState.GetInstance().PropertyChanged -= OnTaskCenterPropertyChanged;
            }
            catch
            {
            }
            if (_store != null)
            {
                // Clears the shared editing-session entry for the open board, so other parts of
                // the program no longer route rename or close requests to this window.
                CanvasBoardEditingSession.Clear(_store.BoardId);
            }
            // From here on RecordPendingOne treats late task ids as belonging to a closed window.
            _closed = true;
            // The canvas clipboard is static, so it is cleared here. Otherwise a later window
            // could paste items this window captured.
            CanvasClipboard.Current = null;
            ReleaseWriterLock();
            // Only clears the static reference if it still points at this window, so a newer
            // instance stays registered.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Errors stay on screen for 4000 ms. Info and success toasts stay for 2600 ms.
        /// </summary>
        private void ShowError(string message)
        {
            ShowToast(message, ToastKind.Error, 4000);
        }

        private void ShowInfo(string message)
        {
            ShowToast(message, ToastKind.Info, 2600);
        }

        private void ShowSuccess(string message)
        {
            ShowToast(message, ToastKind.Success, 2600);
        }

        /// <summary>
        /// Shows a single toast in toastBorder, replacing any toast already visible. The method is
        /// async void, so it returns at the first await. Its fade-out runs later, and only if no
        /// newer toast has been shown by then.
        /// </summary>
        private async void ShowToast(string message, ToastKind kind, int durationMs)
        {
            ToastState state = new ToastState();
            state.Window = this;
            state.Message = message;
            state.Kind = kind;
            state.DurationMs = durationMs;
            // Blank or whitespace messages are dropped, so for example ShowError with a null
            // reason shows nothing.
            if (string.IsNullOrWhiteSpace(state.Message))
            {
                return;
            }
            // Called from another thread, the method re-enters itself synchronously on the UI
            // thread through ToastState.Reshow with the same arguments.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(state.Reshow));
                return;
            }
            if (toastBorder == null || toastText == null)
            {
                return;
            }
            toastText.Text = state.Message;
            // Applies the kind's tone to the border and the text. The check icon is shown only for
            // success toasts.
            ToastTone.Apply(toastBorder, state.Kind);
            ToastTone.ApplyText(toastText, state.Kind);
            if (toastIcon != null)
            {
                toastIcon.Visibility = state.Kind == ToastKind.Success ? Visibility.Visible : Visibility.Collapsed;
            }
            toastBorder.Visibility = Visibility.Visible;
            // Stamps this toast with a new generation. If another toast is shown during the delay,
            // the counter moves on and this toast's fade-out is skipped.
            state.Generation = ++_toastGeneration;
            DoubleAnimation fadeIn = new DoubleAnimation
            {
                From = 0d,
                To = 1d,
                Duration = TimeSpan.FromMilliseconds(150d),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            toastBorder.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            // The await resumes on the UI thread through the dispatcher's synchronization context,
            // so the UI elements can be touched afterwards.
            await Task.Delay(state.DurationMs);
            if (state.Generation != _toastGeneration)
            {
                return;
            }
            DoubleAnimation fadeOut = new DoubleAnimation
            {
                From = 1d,
                To = 0d,
                Duration = TimeSpan.FromMilliseconds(200d),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            // The border is collapsed only after the fade completes, and only if this toast is
            // still the latest. A toast shown during the 200 ms fade stays visible.
            fadeOut.Completed += state.OnFadeCompleted;
            toastBorder.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Wrapper for the first board load. Any exception marks the store as failed read-only, so
        /// autosave cannot write an empty scene over the board file.
        /// </summary>
        private void TryOpenInitialBoard()
        {
            try
            {
                OpenInitialBoard();
            }
            catch (Exception ex)
            {
                _storeFailedReadOnly = true;
                LocalLogger.Error(StringTable.bgg(-533175100), StringTable.bgg(-533073480) + ex, string.Empty, 0);
            }
        }

        /// <summary>
        /// Creates the catalog, consumes the parked board id, and either loads that board or falls
        /// back to the board list when no id is given or the board no longer exists.
        /// </summary>
        private void OpenInitialBoard()
        {
            try
            {
                _boardCatalog = new CanvasBoardCatalog();
            }
            catch (Exception ex)
            {
                // Without a catalog nothing can be opened or saved, so the store is marked failed
                // and the window shows whatever the XAML shows without a board.
                _storeFailedReadOnly = true;
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533073535) + ex.Message, string.Empty, 0);
                return;
            }
            string boardId = _pendingOpenBoardId;
            _pendingOpenBoardId = null;
            // An id that the catalog no longer knows, for example one removed since the request
            // was made, gets an error toast and the board list instead.
            if (!string.IsNullOrEmpty(boardId) && !_boardCatalog.Exists(boardId))
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533073308) + boardId, string.Empty, 0);
                ShowError(StringTable.bgg(-533073333));
                boardId = null;
            }
            if (string.IsNullOrEmpty(boardId))
            {
                ShowBoardList();
                return;
            }
            // logOpen is false, so the initial open is not logged as a board switch the way
            // OpenBoard's call is.
            LoadBoard(boardId, false);
        }

        /// <summary>
        /// Opens the store, tries to take the writer mutex, loads the snapshot into the scene and
        /// registers this board in the shared editing session. The caller must already have reset
        /// the scene, because objects are added to it.
        /// </summary>
        private void LoadBoard(string boardId, bool logOpen)
        {
            // Cleared first so a previous board's load failure does not keep this board from
            // saving.
            _storeFailedReadOnly = false;
            try
            {
                // If opening throws, _store is set to null and the failed flag stays on, so
                // SaveNow and ScheduleAutosave are no-ops until another board loads.
                _store = _boardCatalog.Open(boardId);
            }
            catch (Exception ex)
            {
                _storeFailedReadOnly = true;
                _store = null;
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533073392) + ex.Message, string.Empty, 0);
                ShowBoardList();
                return;
            }
            // Failing to get the mutex means another holder is writing this board. The board still
            // loads, but _boardReadOnly turns off autosave, saving and importing.
            _boardReadOnly = !TryAcquireWriterLock(boardId);
            if (readOnlyBanner != null)
            {
                readOnlyBanner.Visibility = _boardReadOnly ? Visibility.Visible : Visibility.Collapsed;
            }
            // Loads after the lock attempt, so a read-only board still shows its content while a
            // banner explains why edits are not saved.
            CanvasBoardLoadResult result = _store.Load();
            // A Failed load sets the failed-read-only flag. The scene is then not saved back over
            // the file the load could not read.
            if (result.Status == CanvasBoardLoadStatus.Failed)
            {
                _storeFailedReadOnly = true;
                LocalLogger.Error(StringTable.bgg(-533175100), StringTable.bgg(-533073157) + result.Reason, string.Empty, 0);
                ShowError(StringTable.bgg(-533073186) + result.Reason + StringTable.bgg(-533073231));
                ShowBoardList();
                return;
            }
            // Only an Ok result carries a snapshot to apply. Any other non-failed status leaves
            // the reset, empty scene in place and only refreshes the object list from it.
            if (result.Status == CanvasBoardLoadStatus.Ok)
            {
                ApplySnapshot(result.Snapshot);
            }
            else
            {
                _wm.SyncObjects(canvasSurface.Scene, canvasSurface.SelectedObjects);
            }
            // The board loaded, but some objects in the file could not be read. The count is
            // reported while the rest of the board stays usable.
            if (result.SkippedObjects > 0)
            {
                ShowError(StringTable.bgg(-533122911) + result.SkippedObjects + StringTable.bgg(-533073258));
            }
            if (_boardReadOnly)
            {
                ShowInfo(StringTable.bgg(-533073041));
            }
            // Publishes this board and its rename and close callbacks in the shared session, so
            // code elsewhere can rename or close the board open here.
            CanvasBoardEditingSession.OpenBoardId = boardId;
            CanvasBoardEditingSession.RenameOpenBoard = OnRenameOpenBoard;
            CanvasBoardEditingSession.CloseOpenBoard = OnCloseOpenBoard;
            CanvasBoardInfo info = _boardCatalog.Find(boardId);
            // The display name comes from the catalog entry. It is null when the catalog has no
            // entry for the id.
            _wm.SetCurrentBoard(boardId, info == null ? null : info.DisplayName);
            // Runs after ApplySnapshot because it scans the loaded scene for objects still
            // carrying a PendingTaskId and re-registers those ids with TaskPoller.
            ResumePendingTasks();
            if (logOpen)
            {
                LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533073108) + boardId, string.Empty, 0);
            }
        }

        /// <summary>
        /// Switches to another board: stops the pending autosave, saves the current board, cancels
        /// any mask session and clears the operation, resets the surface, then loads the new board.
        /// </summary>
        private void OpenBoard(string boardId)
        {
            // BoardSwitchPolicy decides from the current and requested ids. A None plan leaves the
            // window as it is, without saving or reloading.
            if (BoardSwitchPolicy.Plan(_store == null ? null : _store.BoardId, boardId) == BoardSwitchAction.None)
            {
                return;
            }
            // The existence check is skipped when there is no catalog. A missing board refreshes
            // the list so the stale entry disappears.
            if (_boardCatalog != null && !_boardCatalog.Exists(boardId))
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533073151) + boardId, string.Empty, 0);
                ShowError(StringTable.bgg(-533073333));
                if (boardList != null)
                {
                    boardList.RefreshBoards();
                }
                return;
            }
            // The timer is stopped before SaveNow so a tick cannot fire later and write the next
            // board's still-empty scene.
            if (_autosaveTimer != null)
            {
                _autosaveTimer.Stop();
            }
            // Must run before ResetForNewDocument, because SaveNow captures the live scene and
            // would otherwise save an empty board.
            SaveNow();
            if (canvasSurface.IsMaskSessionActive)
            {
                CancelMaskSession();
            }
            // The operation spec and the parameter view are cleared before the reset so no
            // operation carries over to the new board.
            _wm.ClearSpec();
            SyncParamsView();
            canvasSurface.ResetForNewDocument();
            LoadBoard(boardId, true);
            RefreshEditFlow();
        }

        /// <summary>
        /// Copies the snapshot objects into the scene and restores the viewport and name. A null
        /// snapshot leaves the scene untouched.
        /// </summary>
        private void ApplySnapshot(CanvasBoardSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }
            // Suppresses autosave for the SceneChanged events raised by the Add calls below. The
            // finally block clears the flag even if an Add throws.
            _isLoadingBoard = true;
            try
            {
                foreach (CanvasObject canvasObject in snapshot.Objects)
                {
                    canvasSurface.Scene.Add(canvasObject);
                }
                // Discards history so Undo cannot remove objects that were just loaded from the
                // file.
                canvasSurface.Scene.DiscardHistory();
                canvasSurface.SetViewport(snapshot.Zoom, snapshot.Tx, snapshot.Ty);
                _wm.CurrentBoardName = snapshot.Name;
            }
            finally
            {
                _isLoadingBoard = false;
            }
            UpdateZoomText();
            // Recomputed after the viewport is set, since both the objects and the viewport were
            // replaced.
            _wm.AnyObjectInViewport = canvasSurface.AnyObjectInViewport();
        }

        /// <summary>
        /// Builds the saved form of the board: the scene's current object list, the viewport zoom
        /// and translation, and the board name from the view model.
        /// </summary>
        private CanvasBoardSnapshot CaptureSnapshot()
        {
            CanvasBoardSnapshot snapshot = new CanvasBoardSnapshot();
            // AddRange copies the list of references, so later additions to the scene do not
            // change this snapshot's list.
            snapshot.Objects.AddRange(canvasSurface.Scene.Objects);
            double zoom, tx, ty;
            canvasSurface.GetViewport(out zoom, out tx, out ty);
            snapshot.Zoom = zoom;
            snapshot.Tx = tx;
            snapshot.Ty = ty;
            snapshot.Name = _wm.CurrentBoardName;
            return snapshot;
        }

        /// <summary>
        /// Restarts the debounce timer. Nothing is scheduled while a board is loading, when loading
        /// failed, when the board is read-only, or when no store is open.
        /// </summary>
        private void ScheduleAutosave()
        {
            if (_isLoadingBoard || _storeFailedReadOnly || _boardReadOnly || _store == null)
            {
                return;
            }
            if (_autosaveTimer == null)
            {
                _autosaveTimer = new DispatcherTimer { Interval = AutosaveDelay };
                _autosaveTimer.Tick += OnAutosaveTick;
            }
            // Stop then Start restarts the interval. With edits at 0.0 s, 0.4 s and 0.9 s, the
            // single save happens at about 1.9 s.
            _autosaveTimer.Stop();
            _autosaveTimer.Start();
        }

        /// <summary>
        /// Writes the current snapshot synchronously under the same guards as ScheduleAutosave. A
        /// failed Save is only logged, and the caller is not told.
        /// </summary>
        private void SaveNow()
        {
            if (_store == null || _storeFailedReadOnly || _boardReadOnly)
            {
                return;
            }
            if (!_store.Save(CaptureSnapshot()))
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533072926), string.Empty, 0);
            }
        }

        /// <summary>
        /// Returns true when this window holds the writer mutex for boardId. A mutex already held
        /// for the same board is reused. Any other is released before acquiring, so at most one
        /// board lock is held.
        /// </summary>
        private bool TryAcquireWriterLock(string boardId)
        {
            if (_boardWriterLock != null && _boardWriterLockId == boardId)
            {
                return true;
            }
            ReleaseWriterLock();
            Mutex writerLock = CanvasBoardWriterLock.TryAcquire(boardId);
            // A null mutex means the lock is not available. The old lock has already been
            // released, so the window then holds none.
            if (writerLock == null)
            {
                return false;
            }
            _boardWriterLock = writerLock;
            _boardWriterLockId = boardId;
            return true;
        }

        /// <summary>
        /// Safe to call repeatedly. Both fields are cleared so a later TryAcquireWriterLock for the
        /// same id acquires again instead of reusing a released mutex.
        /// </summary>
        private void ReleaseWriterLock()
        {
            if (_boardWriterLock == null)
            {
                return;
            }
            CanvasBoardWriterLock.Release(_boardWriterLock);
            _boardWriterLock = null;
            _boardWriterLockId = null;
        }

        /// <summary>
        /// Reads the persisted backdrop from the toolbox state, or FollowTheme when the services or
        /// their state are unavailable.
        /// </summary>
        private static CanvasBackdropKind ReadPersistedBackdrop()
        {
            IDrareriaToolboxServices services = AttachBridge.Services;
            if (services != null && services.State != null)
            {
                return services.State.CanvasBoardBackdrop;
            }
            return CanvasBackdropKind.FollowTheme;
        }

        /// <summary>
        /// Pushes the scene's objects and selection into the view model's list and recomputes
        /// whether any object lies inside the viewport.
        /// </summary>
        private void SyncObjectList()
        {
            _wm.SyncObjects(canvasSurface.Scene, canvasSurface.SelectedObjects);
            _wm.AnyObjectInViewport = canvasSurface.AnyObjectInViewport();
        }

        /// <summary>
        /// Zooming and panning change the saved snapshot, which stores the viewport, so viewport
        /// changes also schedule an autosave.
        /// </summary>
        private void OnViewportUpdated()
        {
            UpdateZoomText();
            _wm.AnyObjectInViewport = canvasSurface.AnyObjectInViewport();
            RefreshEditFlow();
            ScheduleAutosave();
        }

        /// <summary>
        /// Zoom is a scale factor, so it is multiplied by 100 before formatting. For example, a
        /// zoom of 1.25 formats from 125. Invariant culture keeps the decimal separator fixed.
        /// </summary>
        private void UpdateZoomText()
        {
            _wm.ZoomText = (canvasSurface.Zoom * 100d).ToString(StringTable.bgg(-533174600), CultureInfo.InvariantCulture) + StringTable.bgg(-533113860);
        }

        /// <summary>
        /// Double-click toggles maximize. A single press drags the window, but only in the Normal
        /// state, because a maximized or minimized window is not dragged.
        /// </summary>
        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
                e.Handled = true;
                return;
            }
            if (WindowState != WindowState.Normal)
            {
                return;
            }
            try
            {
                // DragMove throws when the left button is no longer pressed. The empty catch
                // ignores that case.
                DragMove();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The HWND exists only from this point, so this is the earliest moment the message hook
        /// can be attached.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(WndProc);
            }
        }

        /// <summary>
        /// For WM_GETMINMAXINFO, narrows the maximized position and size to the monitor's work area
        /// so the maximized window does not cover the taskbar. All other messages pass through
        /// unhandled.
        /// </summary>
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WmGetMinMaxInfo)
            {
                return IntPtr.Zero;
            }
            // lParam points to a native MINMAXINFO. It is copied into the managed struct, edited,
            // and written back with StructureToPtr.
            MinMaxInfo info = (MinMaxInfo)Marshal.PtrToStructure(lParam, typeof(MinMaxInfo));
            IntPtr monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
            if (monitor != IntPtr.Zero)
            {
                MonitorInfo monitorInfo = new MonitorInfo();
                monitorInfo.Size = Marshal.SizeOf(typeof(MonitorInfo));
                if (GetMonitorInfo(monitor, ref monitorInfo))
                {
                    // The maximized position is measured from the monitor's top-left corner. A
                    // monitor at 0,0 whose work area also starts at 0,0 gives MaxPosition 0,0.
                    info.MaxPosition.X = monitorInfo.WorkArea.Left - monitorInfo.MonitorArea.Left;
                    info.MaxPosition.Y = monitorInfo.WorkArea.Top - monitorInfo.MonitorArea.Top;
                    // Size is the work-area extent. A 1920x1080 monitor with a 40-pixel taskbar at
                    // the bottom has a work area bottom of 1040, so MaxSize is 1920x1040.
                    info.MaxSize.X = monitorInfo.WorkArea.Right - monitorInfo.WorkArea.Left;
                    info.MaxSize.Y = monitorInfo.WorkArea.Bottom - monitorInfo.WorkArea.Top;
                    Marshal.StructureToPtr(info, lParam, true);
                }
            }
            // The message is marked handled even when the monitor lookup fails, so the default
            // maximized size is not applied in that case.
            handled = true;
            return IntPtr.Zero;
        }

        private void OnMaximizeClick(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void ToggleMaximize()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>
        /// Swaps the icon and tooltip between restore and maximize. The method is called from
        /// StateChanged so both follow the actual state.
        /// </summary>
        private void UpdateMaximizeButton()
        {
            if (maximizeIcon == null || maximizeButton == null)
            {
                return;
            }
            bool maximized = WindowState == WindowState.Maximized;
            maximizeIcon.Kind = maximized ? MaterialDesignThemes.Wpf.PackIconKind.WindowRestore : MaterialDesignThemes.Wpf.PackIconKind.WindowMaximize;
            maximizeButton.ToolTip = maximized ? StringTable.bgg(-533072990) : StringTable.bgg(-533072969);
        }

        private void OnMinimizeClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnGrabFromCdrClick(object sender, RoutedEventArgs e)
        {
            GrabFromCdr();
        }

        /// <summary>
        /// NothingSelected is treated as an expected outcome and shown as info. Every other failed
        /// outcome is shown as an error with the result's message.
        /// </summary>
        private void ShowCdrFailure(CdrTaskResult result)
        {
            if (result.Outcome == CdrTaskOutcome.NothingSelected)
            {
                ShowInfo(result.Message);
                return;
            }
            ShowError(result.Message);
        }

        /// <summary>
        /// Grabs the current selection from the Cdr target, exports it to a temporary image, and
        /// adds it to the board to the right of the existing content. The new object becomes active
        /// and centered.
        /// </summary>
        private void GrabFromCdr()
        {
            // Adding objects is refused during a mask session, because the scene must stay fixed
            // while a mask is drawn for one target.
            if (canvasSurface.IsMaskSessionActive)
            {
                ShowInfo(StringTable.bgg(-533072977));
                return;
            }
            try
            {
                DrareriaInterface.Cdr.Models.CdrShapeInfo[] shapes;
                CdrTaskResult grab = CdrServiceLocator.Target.GrabSelection(out shapes);
                if (!grab.Ok)
                {
                    LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533073010) + grab.Outcome, string.Empty, 0);
                    ShowCdrFailure(grab);
                    return;
                }
                // Exports go to a subfolder of the user's temp path. Each export gets a fresh
                // GUID-based name, so earlier exports are never overwritten.
                string folder = Path.Combine(Path.GetTempPath(), StringTable.bgg(-533182532), StringTable.bgg(-533174020));
                Directory.CreateDirectory(folder);
                string exportPath = Path.Combine(folder, StringTable.bgg(-533072785) + CanvasObject.NewGuidText() + StringTable.bgg(-533181684));
                CdrTaskResult export = CdrServiceLocator.Target.ExportSelectionAsImage(exportPath);
                if (!export.Ok)
                {
                    LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533073010) + export.Outcome, string.Empty, 0);
                    ShowCdrFailure(export);
                    return;
                }
                int width, height;
                // An export that cannot be decoded or has zero width or height is rejected before
                // any object is created.
                if (!TryReadPixelSize(exportPath, out width, out height))
                {
                    ShowError(StringTable.bgg(-533072803));
                    return;
                }
                ImageObject image = ImageObject.CreateAutoNamed(canvasSurface.Scene.Objects, exportPath, width, height);
                // If copying into the board fails, the image keeps pointing at the temporary
                // export file rather than being dropped.
                string storedPath = CopyIntoBoard(exportPath, image.Id) ?? exportPath;
                image.ReplaceSource(storedPath, width, height);
                // Places the image 60 canvas units to the right of the bounds of all current
                // content, so it does not overlap existing objects.
                CanvasRect spot = CanvasScene.PlaceRightOf(canvasSurface.Scene.GetContentBounds(), width, height, 60d);
                image.X = spot.X;
                image.Y = spot.Y;
                canvasSurface.Scene.Add(image);
                canvasSurface.ActiveObject = image;
                canvasSurface.CenterOn(image);
                // Exceptions from the Cdr calls or file operations land in the catch below, which
                // logs the full exception and shows only its message.
                LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533073010) + image.Name + StringTable.bgg(-533200556) + width + StringTable.bgg(-533200548) + height + StringTable.bgg(-533072838) + shapes.Length + StringTable.bgg(-533170785), string.Empty, 0);
            }
            catch (Exception ex)
            {
                LocalLogger.Error(StringTable.bgg(-533175100), StringTable.bgg(-533072855) + ex, string.Empty, 0);
                ShowError(StringTable.bgg(-533072882) + ex.Message);
            }
        }

        private void OnImportFilesClick(object sender, RoutedEventArgs e)
        {
            ImportFiles();
        }

        /// <summary>
        /// Lets the user pick several image files and adds each one next to the existing content.
        /// The toast counts files added against files chosen.
        /// </summary>
        private void ImportFiles()
        {
            if (canvasSurface.IsMaskSessionActive)
            {
                ShowInfo(StringTable.bgg(-533072977));
                return;
            }
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = StringTable.bgg(-533072643),
                Multiselect = true
            };
            // SetFilterOrNone is an extension from the shared UI library applied to the dialog's
            // filter.
            dialog.SetFilterOrNone(StringTable.bgg(-533072658));
            if (!dialog.ShowDialog(this).GetValueOrDefault())
            {
                return;
            }
            ReportImport(AddImageFiles(dialog.FileNames, null), dialog.FileNames.Length);
        }

        /// <summary>
        /// Silent check used during drag-over, where a refusal should only change the cursor effect
        /// and not show a toast.
        /// </summary>
        private bool CanImport()
        {
            return CanvasImportPolicy.Evaluate(_wm.IsBoardActive, canvasSurface.IsMaskSessionActive, _boardReadOnly) == AddImageRefusal.None;
        }

        /// <summary>
        /// Same decision as CanImport. When refused, it shows a toast explaining why, but only if
        /// the policy says this refusal should be announced.
        /// </summary>
        private bool EnsureCanImport()
        {
            AddImageRefusal refusal = CanvasImportPolicy.Evaluate(_wm.IsBoardActive, canvasSurface.IsMaskSessionActive, _boardReadOnly);
            if (refusal == AddImageRefusal.None)
            {
                return true;
            }
            if (!CanvasImportPolicy.ShouldAnnounce(refusal))
            {
                return false;
            }
            switch (refusal)
            {
                case AddImageRefusal.MaskSession:
                    ShowInfo(StringTable.bgg(-533072977));
                    break;
                case AddImageRefusal.ReadOnly:
                    ShowInfo(StringTable.bgg(-533072523));
                    break;
                default:
                    ShowInfo(StringTable.bgg(-533072602));
                    break;
            }
            return false;
        }

        /// <summary>
        /// Adds each readable file as an image object and returns how many were added. Files that
        /// fail are skipped and not counted, so callers derive the failure count from the
        /// difference.
        /// </summary>
        private int AddImageFiles(IList<string> paths, CanvasPoint? dropPoint)
        {
            if (paths == null || paths.Count == 0)
            {
                return 0;
            }
            int added = 0;
            CanvasRect? previous = null;
            foreach (string path in paths)
            {
                ImageObject image = CreateImageFromFile(path);
                if (image == null)
                {
                    continue;
                }
                CanvasRect spot;
                // Without a drop point, each image is placed right of the whole content, which
                // already includes the images added earlier in this loop.
                if (!dropPoint.HasValue)
                {
                    spot = CanvasScene.PlaceRightOf(canvasSurface.Scene.GetContentBounds(), image.PixelWidth, image.PixelHeight, 60d);
                }
                else if (!previous.HasValue)
                {
                    spot = CanvasScene.PlaceCenteredAt(dropPoint.Value, image.PixelWidth, image.PixelHeight);
                }
                else
                {
                    spot = CanvasScene.PlaceRightOf(previous.Value, image.PixelWidth, image.PixelHeight, 60d);
                }
                PlaceImage(image, spot);
                // previous is updated only for images that were placed, so a failed file does not
                // leave a gap in the chain.
                previous = spot;
                // Centering follows each import from the dialog or clipboard, so the last image
                // added ends up in view. Drops are already where the user released the mouse.
                if (!dropPoint.HasValue)
                {
                    canvasSurface.CenterOn(image);
                }
                added++;
            }
            return added;
        }

        /// <summary>
        /// Creates an image object for a local file and copies the file into the board. It returns
        /// null on a blank path, a missing file, an unreadable size, a failed copy or any
        /// exception.
        /// </summary>
        private ImageObject CreateImageFromFile(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return null;
                }
                int width, height;
                if (!TryReadPixelSize(path, out width, out height))
                {
                    LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533072633) + path, string.Empty, 0);
                    return null;
                }
                // The object is named from the file but first points at the original.
                // ReplaceSource then switches it to the board copy, so the board does not depend
                // on the original file afterwards.
                ImageObject image = new ImageObject(CanvasObjectNaming.FromLocalFile(path), path, width, height);
                string storedPath = CopyIntoBoard(path, image.Id);
                if (string.IsNullOrWhiteSpace(storedPath))
                {
                    return null;
                }
                image.ReplaceSource(storedPath, width, height);
                return image;
            }
            catch (Exception ex)
            {
                LocalLogger.Error(StringTable.bgg(-533175100), StringTable.bgg(-533072408) + ex.Message, string.Empty, 0);
                return null;
            }
        }

        /// <summary>
        /// Builds an image object from clipboard bytes. The name is generated so it does not clash
        /// with existing objects, and the bytes are written into the board under the new object's
        /// id.
        /// </summary>
        private ImageObject CreateImageFromBytes(byte[] bytes)
        {
            try
            {
                if (bytes == null || bytes.Length == 0)
                {
                    return null;
                }
                int width, height;
                if (!TryReadPixelSize(bytes, out width, out height))
                {
                    LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533072447), string.Empty, 0);
                    return null;
                }
                ImageObject image = ImageObject.CreateAutoNamed(canvasSurface.Scene.Objects, null, width, height);
                string storedPath = WriteIntoBoard(bytes, image.Id);
                if (string.IsNullOrWhiteSpace(storedPath))
                {
                    return null;
                }
                image.ReplaceSource(storedPath, width, height);
                return image;
            }
            catch (Exception ex)
            {
                LocalLogger.Error(StringTable.bgg(-533175100), StringTable.bgg(-533072476) + ex.Message, string.Empty, 0);
                return null;
            }
        }

        /// <summary>
        /// Positions, adds and activates a new image. Unlike the import path it does not center the
        /// view on the image.
        /// </summary>
        private void PlaceImage(ImageObject image, CanvasRect spot)
        {
            image.X = spot.X;
            image.Y = spot.Y;
            canvasSurface.Scene.Add(image);
            canvasSurface.ActiveObject = image;
            LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533072483) + image.Name + StringTable.bgg(-533200556) + image.PixelWidth + StringTable.bgg(-533200548) + image.PixelHeight, string.Empty, 0);
        }

        /// <summary>
        /// Reports partial success with two toasts. With 5 files and 3 added, a success toast is
        /// shown and then replaced by an error toast for 2, because both use the same toast
        /// element.
        /// </summary>
        private void ReportImport(int added, int total)
        {
            if (added > 0)
            {
                ShowSuccess(StringTable.bgg(-533130710) + added + StringTable.bgg(-533072270));
            }
            if (total - added > 0)
            {
                ShowError(StringTable.bgg(-533122911) + (total - added) + StringTable.bgg(-533072285));
            }
        }

        /// <summary>
        /// Offers a copy effect only for file drops that the import policy would accept. Everything
        /// else shows the no-drop cursor. The event is always marked handled.
        /// </summary>
        private void OnDropGridDragOver(object sender, DragEventArgs e)
        {
            bool accept = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop) && CanImport();
            e.Effects = accept ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// The drop position is converted from surface coordinates to canvas coordinates, so the
        /// first image is centered exactly where it was dropped.
        /// </summary>
        private void OnDropGridDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0)
            {
                return;
            }
            if (!EnsureCanImport())
            {
                return;
            }
            CanvasPoint point = canvasSurface.ViewportToCanvas(e.GetPosition(canvasSurface));
            ReportImport(AddImageFiles(files, point), files.Length);
        }

        private void OnPasteClick(object sender, RoutedEventArgs e)
        {
            Paste();
        }

        /// <summary>
        /// Copies the selection both to an internal canvas clipboard and to the system clipboard as
        /// a rendered image tagged with the clip's token. Paste can then tell whether the system
        /// clipboard still holds this copy.
        /// </summary>
        private void CopySelection()
        {
            if (canvasSurface.SelectedObjects.Count == 0)
            {
                return;
            }
            int skipped;
            // Capture keeps the selected objects it can copy and reports the rest through skipped.
            // It returns null when nothing copyable remains.
            CanvasClipboard clip = CanvasClipboard.Capture(canvasSurface.Scene.Objects, canvasSurface.IsSelected, out skipped);
            if (clip == null)
            {
                ShowInfo(StringTable.bgg(-533072312));
                return;
            }
            List<string> warnings = new List<string>();
            double scale;
            // The renderer may downscale large selections. scale reports the factor used, and 1 or
            // more means no reduction.
            BitmapSource rendered = CanvasCopyRasterizer.Render(clip.Items, warnings, out scale);
            byte[] png = rendered == null ? null : ClipboardImage.EncodePng(rendered);
            // Alongside the PNG, a version flattened onto an opaque background and a file copy for
            // file-drop targets are produced. The PNG and the flattened image are required.
            BitmapSource opaque = png == null ? null : CanvasCopyRasterizer.FlattenOntoOpaque(rendered);
            string dropFile = png == null ? null : ClipboardImage.WriteDropFile(png);
            if (png == null || opaque == null || !ClipboardImage.TrySetImage(opaque, png, dropFile, StringTable.bgg(-533072367), clip.Token))
            {
                // On any failure the internal clipboard is cleared too, so a later paste cannot
                // use the stale clip of an earlier copy.
                CanvasClipboard.Current = null;
                _pasteCount = 0;
                // The message names the failing stage: rendering, then encoding or flattening, and
                // otherwise writing to the system clipboard.
                string error = rendered == null
                    ? StringTable.bgg(-533072207)
                    : (png == null || opaque == null ? StringTable.bgg(-533072176) : StringTable.bgg(-533072369));
                ShowError(error);
                return;
            }
            CanvasClipboard.Current = clip;
            _pasteCount = 0;
            string message = StringTable.bgg(-533072238) + clip.Items.Count + StringTable.bgg(-533072253);
            string note = null;
            if (skipped > 0)
            {
                note = StringTable.bgg(-533072244) + skipped + StringTable.bgg(-533072001);
            }
            if (scale < 1d)
            {
                // The scale is shown as a rounded percentage, for example a scale of 0.476 is
                // reported as 48.
                string scaleNote = StringTable.bgg(-533072042) + Math.Round(scale * 100d).ToString(StringTable.bgg(-533184019)) + StringTable.bgg(-533072077);
                note = note == null ? scaleNote : note + StringTable.bgg(-533072086) + scaleNote;
            }
            if (note == null)
            {
                ShowSuccess(message);
                return;
            }
            ShowInfo(message + StringTable.bgg(-533170800) + note + StringTable.bgg(-533171093));
        }

        /// <summary>
        /// Chooses between two sources. If the system clipboard still carries the token of the
        /// internal canvas clip, the canvas objects are pasted. Otherwise the system clipboard's
        /// files or image bytes are imported at the viewport center.
        /// </summary>
        private void Paste()
        {
            string[] files;
            byte[] imageBytes;
            string marker;
            bool hasData = TryReadClipboard(out files, out imageBytes, out marker);
            CanvasClipboard clip = CanvasClipboard.Current;
            // The marker must equal the internal clip's token. A copy made in another program
            // replaces the marker, so the stale canvas clip is not pasted over it.
            bool markerMatches = clip != null && marker != null && marker == clip.Token;
            if (CanvasCopyPastePolicy.ShouldPasteFromCanvas(clip != null, markerMatches))
            {
                PasteFromCanvasClipboard();
                return;
            }
            // From here the internal clip is discarded, so a later paste cannot go back to it
            // after the user copied something else.
            CanvasClipboard.Current = null;
            _pasteCount = 0;
            // The import check comes after the canvas decision, because PasteFromCanvasClipboard
            // runs its own check.
            if (!EnsureCanImport())
            {
                return;
            }
            if (!hasData)
            {
                ShowInfo(StringTable.bgg(-533072111));
                return;
            }
            if (files != null && files.Length != 0)
            {
                ReportImport(AddImageFiles(files, ViewportCenter()), files.Length);
                return;
            }
            // No files were present, so the data is encoded image bytes from TryReadClipboard.
            ImageObject image = CreateImageFromBytes(imageBytes);
            if (image == null)
            {
                ShowError(StringTable.bgg(-533072120));
                return;
            }
            CanvasPoint center = ViewportCenter();
            PlaceImage(image, CanvasScene.PlaceCenteredAt(center, image.PixelWidth, image.PixelHeight));
            ShowSuccess(StringTable.bgg(-533071895));
        }

        /// <summary>
        /// Pastes the internal canvas clip. Each item gets a new object and its own file copy in
        /// the board, and all pasted objects are added together and then selected.
        /// </summary>
        private void PasteFromCanvasClipboard()
        {
            if (!EnsureCanImport())
            {
                return;
            }
            CanvasClipboard clip = CanvasClipboard.Current;
            if (clip == null)
            {
                return;
            }
            // Placement is planned around the viewport center. _pasteCount feeds the plan, so
            // successive pastes of one clip are placed differently.
            IReadOnlyList<CanvasClipPlacement> placements = CanvasCopyPastePolicy.PlanPaste(clip, ViewportCenter(), _pasteCount);
            if (placements.Count == 0)
            {
                return;
            }
            List<CanvasObject> pasted = new List<CanvasObject>();
            int failed = 0;
            foreach (CanvasClipPlacement placement in placements)
            {
                ImageObject image = CreateImageFromClip(placement.Item, placement.X, placement.Y);
                if (image == null)
                {
                    failed++;
                }
                else
                {
                    pasted.Add(image);
                }
            }
            if (pasted.Count == 0)
            {
                ShowError(StringTable.bgg(-533071936));
                return;
            }
            // Objects are added in one AddMany call after the loop, so the scene changes once
            // rather than once per item.
            canvasSurface.Scene.AddMany(pasted);
            canvasSurface.SelectObjects(pasted);
            // The count rises only when something was pasted, so a failed paste does not change
            // where the next one lands.
            _pasteCount++;
            if (failed > 0)
            {
                ShowInfo(StringTable.bgg(-533071977) + pasted.Count + StringTable.bgg(-533072000) + failed + StringTable.bgg(-533100425));
                return;
            }
            ShowSuccess(StringTable.bgg(-533071977) + pasted.Count + StringTable.bgg(-533072253));
        }

        /// <summary>
        /// Makes a new image object from a clip item at the given canvas position. It returns null
        /// when the item's source file is gone or copying fails.
        /// </summary>
        private ImageObject CreateImageFromClip(CanvasClipItem item, double x, double y)
        {
            if (item == null || !File.Exists(item.SourcePath))
            {
                return null;
            }
            try
            {
                ImageObject image = new ImageObject(item.Name, item.SourcePath, item.PixelWidth, item.PixelHeight);
                string storedPath = CopyIntoBoard(item.SourcePath, image.Id);
                if (storedPath == null)
                {
                    return null;
                }
                image.ReplaceSource(storedPath, item.PixelWidth, item.PixelHeight);
                // The displayed size from the copy is kept only when positive. Otherwise the
                // object keeps the pixel size ReplaceSource set.
                if (item.DisplayWidth > 0d)
                {
                    image.Width = item.DisplayWidth;
                }
                if (item.DisplayHeight > 0d)
                {
                    image.Height = item.DisplayHeight;
                }
                image.X = x;
                image.Y = y;
                return image;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533100440) + ex.Message, string.Empty, 0);
                return null;
            }
        }

        /// <summary>
        /// Canvas point under the middle of the surface, used as the anchor for pastes.
        /// </summary>
        private CanvasPoint ViewportCenter()
        {
            return canvasSurface.ViewportToCanvas(new Point(canvasSurface.ActualWidth / 2d, canvasSurface.ActualHeight / 2d));
        }

        /// <summary>
        /// Reads the system clipboard with up to three attempts, 50 ms apart. Only exceptions are
        /// retried, since the clipboard can be briefly held by another process. An empty or
        /// non-image clipboard returns false at once.
        /// </summary>
        private static bool TryReadClipboard(out string[] files, out byte[] imageBytes, out string marker)
        {
            files = null;
            imageBytes = null;
            marker = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    IDataObject data = Clipboard.GetDataObject();
                    // The marker is read before the content, so Paste can match it against the
                    // internal clip even when no image data follows.
                    ClipboardImage.TryGetMarker(data, StringTable.bgg(-533072367), out marker);
                    // File lists and encoded image bytes are tried first. Then a DIB and the WPF
                    // clipboard image are tried, and either is re-encoded as PNG.
                    if (ClipboardImage.TryExtract(data, out files, out imageBytes))
                    {
                        return true;
                    }
                    BitmapSource bitmap = ClipboardImage.TryReadDib(data) ?? Clipboard.GetImage();
                    if (bitmap != null)
                    {
                        imageBytes = ClipboardImage.EncodePng(bitmap);
                        return imageBytes != null;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    // After the third exception, the attempt is logged and the method gives up
                    // with no data.
                    if (attempt == 2)
                    {
                        LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533100475) + ex.Message, string.Empty, 0);
                        return false;
                    }
                    Thread.Sleep(50);
                }
            }
            return false;
        }

        private void OnCommonOpsTabClick(object sender, RoutedEventArgs e)
        {
            _wm.SetRailView(RailView.CommonOps);
        }

        private void OnObjectInfoTabClick(object sender, RoutedEventArgs e)
        {
            _wm.SetRailView(RailView.ObjectInfo);
        }

        /// <summary>
        /// Copies a file into the board folder under the object's id, keeping the source file's
        /// extension. It returns the new path, or null when no board is open or the copy fails.
        /// </summary>
        private string CopyIntoBoard(string sourcePath, string objectId)
        {
            if (_store == null)
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533100482), string.Empty, 0);
                return null;
            }
            try
            {
                Directory.CreateDirectory(_store.BoardFolderPath);
                string targetPath = _store.ImageFilePath(objectId, ImageFormatPolicy.ExtensionOfFile(sourcePath));
                // overwrite is true, so a file that already exists for this object id is replaced.
                File.Copy(sourcePath, targetPath, true);
                return targetPath;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533100291) + ex.Message, string.Empty, 0);
                return null;
            }
        }

        /// <summary>
        /// Writes raw image bytes into the board folder under the object's id with a fixed
        /// extension. It returns null when no board is open or the write fails.
        /// </summary>
        private string WriteIntoBoard(byte[] bytes, string objectId)
        {
            if (_store == null)
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533100324), string.Empty, 0);
                return null;
            }
            try
            {
                Directory.CreateDirectory(_store.BoardFolderPath);
                string targetPath = _store.ImageFilePath(objectId, StringTable.bgg(-533181684));
                File.WriteAllBytes(targetPath, bytes);
                return targetPath;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533100377) + ex.Message, string.Empty, 0);
                return null;
            }
        }

        /// <summary>
        /// Reads pixel dimensions from a file. It returns false on any decode failure or when
        /// either dimension is zero.
        /// </summary>
        private static bool TryReadPixelSize(string path, out int width, out int height)
        {
            width = 0;
            height = 0;
            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit and releases it. IgnoreImageCache
                // makes a file rewritten at the same path decode again instead of coming from the
                // WPF image cache.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
                bitmap.EndInit();
                width = bitmap.PixelWidth;
                height = bitmap.PixelHeight;
                return width > 0 && height > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads pixel dimensions from encoded bytes. The sizes are read while the stream is still
        /// open, so the stream can be disposed right after.
        /// </summary>
        private static bool TryReadPixelSize(byte[] bytes, out int width, out int height)
        {
            width = 0;
            height = 0;
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    width = frame.PixelWidth;
                    height = frame.PixelHeight;
                }
                return width > 0 && height > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clicking a row in the object list activates that object and centers the view on it.
        /// During a mask session the click is swallowed so the mask target stays active.
        /// </summary>
        private void OnObjectRowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (canvasSurface.IsMaskSessionActive)
            {
                e.Handled = true;
                return;
            }
            CanvasObjectViewModel row = (sender as FrameworkElement)?.DataContext as CanvasObjectViewModel;
            if (row == null || row.Model == null)
            {
                return;
            }
            canvasSurface.ActiveObject = row.Model;
            canvasSurface.CenterOn(row.Model);
            e.Handled = true;
        }

        /// <summary>
        /// Centers the view on the active object. With nothing active it fits all content into view
        /// instead.
        /// </summary>
        private void OnCenterClick(object sender, RoutedEventArgs e)
        {
            CanvasObject active = canvasSurface.ActiveObject;
            if (active == null)
            {
                canvasSurface.FitToContent();
                return;
            }
            canvasSurface.CenterOn(active);
        }

        /// <summary>
        /// Central refresh: collects the current inputs, lets CanvasEditFlow settle the next plan
        /// from the previous state, logs visibility changes, and applies the plan. Most surface
        /// events end here.
        /// </summary>
        private void RefreshEditFlow()
        {
            CanvasEditInputs inputs = CollectEditInputs();
            CanvasEditPlan plan = CanvasEditFlow.Settle(_editState, inputs);
            LogPlanChange(plan, inputs);
            ApplyPlan(plan);
        }

        /// <summary>
        /// Logs only when bar or panel visibility changes. The line includes the inputs that led to
        /// the change.
        /// </summary>
        private void LogPlanChange(CanvasEditPlan plan, CanvasEditInputs inputs)
        {
            if (plan.BarVisible == _lastBarVisible && plan.PanelVisible == _lastPanelVisible)
            {
                return;
            }
            _lastBarVisible = plan.BarVisible;
            _lastPanelVisible = plan.PanelVisible;
            LocalLogger.Info(StringTable.bgg(-533175100),
                StringTable.bgg(-533100408) + (plan.BarVisible ? StringTable.bgg(-533100192) : StringTable.bgg(-533100165))
                + StringTable.bgg(-533175039) + (plan.PanelVisible ? StringTable.bgg(-533100198) : StringTable.bgg(-533100179))
                + StringTable.bgg(-533100217) + plan.State.Phase
                + StringTable.bgg(-533100230) + (inputs.ActiveObject == null ? StringTable.bgg(-533100245) : inputs.ActiveObject.Name)
                + StringTable.bgg(-533100266) + inputs.SelectedCount
                + StringTable.bgg(-533100283) + inputs.ActiveObjectUsable
                + StringTable.bgg(-533100044) + inputs.ActivationEnabled
                + StringTable.bgg(-533100053) + inputs.HasSession
                + StringTable.bgg(-533100076) + (inputs.Spec != null)
                + StringTable.bgg(-533100085) + inputs.IsSubmitting,
                string.Empty, 0);
        }

        /// <summary>
        /// Snapshot of everything the edit flow decides on. IsSubmitting is true only when the
        /// active object is a source whose submit is still in flight.
        /// </summary>
        private CanvasEditInputs CollectEditInputs()
        {
            CanvasObject active = canvasSurface.ActiveObject;
            return new CanvasEditInputs
            {
                ActiveObject = active,
                ActiveObjectUsable = CanvasEditFlow.IsOperable(active),
                SelectedCount = canvasSurface.SelectedObjects.Count,
                ActivationEnabled = canvasSurface.IsActivationEnabled,
                HasSession = canvasSurface.Session != null,
                Spec = _wm.CurrentSpec,
                IsSubmitting = active != null && active.HasSubmitInFlight
            };
        }

        /// <summary>
        /// Applies a settled plan. The state is always stored first. A CancelSession or
        /// ClearSelection request is carried out and the method returns without laying out the
        /// overlays.
        /// </summary>
        private void ApplyPlan(CanvasEditPlan plan)
        {
            _editState = plan.State;
            if (plan.EndOperation)
            {
                _wm.ClearSpec();
            }
            // CancelMaskSession ends with its own RefreshEditFlow, so the overlays are laid out by
            // that nested refresh.
            if (plan.Request == CanvasEditRequest.CancelSession)
            {
                CancelMaskSession();
                return;
            }
            if (plan.Request == CanvasEditRequest.ClearSelection)
            {
                canvasSurface.ClearActive();
                return;
            }
            // Captured before any visibility change, so the placement log below is written only
            // when the panel first appears.
            bool panelWasVisible = maskPanel != null && maskPanel.Visibility == Visibility.Visible;
            if (selectionBar != null)
            {
                selectionBar.Visibility = plan.BarVisible ? Visibility.Visible : Visibility.Collapsed;
                if (!plan.BarVisible)
                {
                    // With the bar hidden, the surface no longer reserves space at the top.
                    // PositionSelectionBar sets the inset again when the bar shows.
                    canvasSurface.TopOverlayInset = 0d;
                }
                UpdateSelectionBarButtons();
            }
            if (maskPanel != null)
            {
                Visibility panelVisibility = plan.PanelVisible ? Visibility.Visible : Visibility.Collapsed;
                if (maskPanel.Visibility != panelVisibility)
                {
                    maskPanel.Visibility = panelVisibility;
                    // A visibility flip invalidates the cached panel size, so the next
                    // PositionMaskPanel measures again.
                    InvalidateMaskPanelSize();
                }
                if (plan.PanelVisible)
                {
                    RefreshMaskPanel();
                }
            }
            // Parameters are synced before positioning, because a new parameter set changes the
            // panel's height and invalidates its cached size.
            SyncParamsView();
            PositionSelectionBar();
            PositionMaskPanel();
            if (plan.PanelVisible && !panelWasVisible)
            {
                LogMaskPanelPlacement();
            }
        }

        /// <summary>
        /// Places the visible selection bar against the selection's on-screen bounds and reserves
        /// room for it at the top of the surface. It leaves the bar alone when nothing is selected
        /// or the host is not laid out yet.
        /// </summary>
        private void PositionSelectionBar()
        {
            if (selectionBar == null || canvasHost == null)
            {
                return;
            }
            if (selectionBar.Visibility != Visibility.Visible)
            {
                return;
            }
            CanvasRect bounds = canvasSurface.GetSelectionBoundsForOverlay();
            if (canvasSurface.SelectedObjects.Count == 0)
            {
                return;
            }
            double hostWidth = canvasHost.ActualWidth;
            if (hostWidth <= 1d)
            {
                return;
            }
            // Measuring with infinite space gives the bar's natural size, which includes buttons
            // just shown or hidden by UpdateSelectionBarButtons.
            selectionBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double barWidth = selectionBar.DesiredSize.Width;
            double barHeight = selectionBar.DesiredSize.Height;
            // Selection bounds are in canvas units. Both corners are converted to viewport pixels
            // so the placement works in host coordinates.
            Point topLeft = canvasSurface.CanvasToViewport(new CanvasPoint(bounds.X, bounds.Y));
            Point bottomRight = canvasSurface.CanvasToViewport(new CanvasPoint(bounds.Right, bounds.Bottom));
            OverlaySpot spot = OverlayPlacement.PlaceBar(hostWidth, topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y, barWidth, barHeight);
            Canvas.SetLeft(selectionBar, spot.X);
            Canvas.SetTop(selectionBar, spot.Y);
            // The reserved inset is the bar height plus an 8-unit gap. A bar 40 units tall
            // reserves 48.
            canvasSurface.TopOverlayInset = barHeight + 8d;
        }

        /// <summary>
        /// Builds the selection bar once: one button per wired operation in catalog order, then a
        /// separator, then the send button. Each button is paired with its spec and scope in
        /// _operationButtons.
        /// </summary>
        private void BuildSelectionBarButtons()
        {
            if (selectionBarButtons == null)
            {
                return;
            }
            // Both collections are cleared first, so calling this again rebuilds the bar instead
            // of adding duplicates.
            selectionBarButtons.Children.Clear();
            _operationButtons.Clear();
            Style buttonStyle = FindResource(StringTable.bgg(-533100100)) as Style;
            foreach (OperationSpec spec in OperationCatalog.All)
            {
                if (!spec.IsWired)
                {
                    continue;
                }
                // The spec travels in Tag. OnOperationButtonClick reads it back to know which
                // operation was pressed.
                Button button = new Button
                {
                    Content = spec.DisplayName,
                    Tag = spec,
                    Height = 30d,
                    Padding = new Thickness(12d, 0d, 12d, 0d),
                    FontSize = 12d,
                    Style = buttonStyle
                };
                // Foreground is set through a resource reference so it follows theme changes at
                // runtime.
                button.SetResourceReference(Control.ForegroundProperty, StringTable.bgg(-533174541));
                button.Click += OnOperationButtonClick;
                selectionBarButtons.Children.Add(button);
                _operationButtons.Add(new OperationButton { Button = button, Spec = spec, Scope = spec.SelectionScope });
            }
            _operationSeparator = new Border { Width = 1d, Margin = new Thickness(8d, 6d, 8d, 6d) };
            _operationSeparator.SetResourceReference(Control.BackgroundProperty, StringTable.bgg(-533174756));
            selectionBarButtons.Children.Add(_operationSeparator);
            Button sendButton = new Button
            {
                Content = StringTable.bgg(-533100135),
                Height = 30d,
                Padding = new Thickness(12d, 0d, 12d, 0d),
                FontSize = 12d,
                Style = buttonStyle
            };
            sendButton.SetResourceReference(Control.ForegroundProperty, StringTable.bgg(-533174541));
            sendButton.Click += OnSendToCdrClick;
            selectionBarButtons.Children.Add(sendButton);
            // The send entry has no spec and scope Either. UpdateSelectionBarButtons uses the null
            // spec to tell it apart from operations.
            _operationButtons.Add(new OperationButton { Button = sendButton, Spec = null, Scope = SelectionScope.Either });
        }

        /// <summary>
        /// Updates each button's visibility from its scope and the selection count, and each
        /// operation's enabled state and tooltip from the active object. It re-measures the bar
        /// only when something actually changed visibility.
        /// </summary>
        private void UpdateSelectionBarButtons()
        {
            if (selectionBarButtons == null)
            {
                return;
            }
            int selectedCount = canvasSurface.SelectedObjects.Count;
            CanvasObject active = canvasSurface.ActiveObject;
            bool operable = CanvasEditFlow.IsOperable(active);
            bool isImage = active is ImageObject;
            bool anyOperation = false;
            bool layoutChanged = false;
            for (int i = 0; i < _operationButtons.Count; i++)
            {
                OperationButton entry = _operationButtons[i];
                Button button = entry.Button;
                bool visible = OperationPanel.IsItemVisible(entry.Scope, selectedCount);
                Visibility visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (button.Visibility != visibility)
                {
                    button.Visibility = visibility;
                    layoutChanged = true;
                }
                if (!visible)
                {
                    continue;
                }
                // The send button stays enabled whenever it is visible. It does not count as an
                // operation for the separator.
                if (entry.Spec == null)
                {
                    button.IsEnabled = true;
                    continue;
                }
                anyOperation = true;
                // Operations that can run without a mask only need an operable active object.
                // Mask-based ones also need that object to be an image.
                if (entry.Spec.CanRunWithoutMask)
                {
                    button.IsEnabled = operable;
                    button.ToolTip = StringTable.bgg(-533100146);
                }
                else
                {
                    button.IsEnabled = operable && isImage;
                    button.ToolTip = isImage ? StringTable.bgg(-533099948) : StringTable.bgg(-533099907);
                }
            }
            if (_operationSeparator != null)
            {
                Visibility separatorVisibility = anyOperation ? Visibility.Visible : Visibility.Collapsed;
                if (_operationSeparator.Visibility != separatorVisibility)
                {
                    _operationSeparator.Visibility = separatorVisibility;
                    layoutChanged = true;
                }
            }
            // InvalidateMeasure makes the next measure in PositionSelectionBar pick up the new
            // width after buttons appeared or vanished.
            if (layoutChanged)
            {
                selectionBar.InvalidateMeasure();
            }
        }

        /// <summary>
        /// Each swatch button carries its colour as a hex string in Tag, which becomes the mask
        /// colour.
        /// </summary>
        private void OnSwatchClick(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            string colorHex = button == null ? null : button.Tag as string;
            if (string.IsNullOrEmpty(colorHex))
            {
                return;
            }
            canvasSurface.MaskColorHex = colorHex;
            RefreshSwatchSelection();
        }

        /// <summary>
        /// Marks the swatch matching the current mask colour. Swatches whose containers have not
        /// been generated yet are skipped.
        /// </summary>
        private void RefreshSwatchSelection()
        {
            if (swatchItems == null)
            {
                return;
            }
            // The swatch of the current mask colour gets a border; the others none.
            string current = canvasSurface.MaskColorHex;
            for (int i = 0; i < swatchItems.Items.Count; i++)
            {
                ContentPresenter presenter = swatchItems.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                Button button = presenter == null || VisualTreeHelper.GetChildrenCount(presenter) == 0 ? null : VisualTreeHelper.GetChild(presenter, 0) as Button;
                if (button == null)
                {
                    continue;
                }
                // The comparison ignores case, so "#FF0000" in a Tag matches "#ff0000" from the
                // surface.
                bool selected = string.Equals(button.Tag as string, current, StringComparison.OrdinalIgnoreCase);
                button.BorderBrush = Brushes.White;
                button.BorderThickness = new Thickness(selected ? 2d : 0d);
            }
        }

        /// <summary>
        /// Refreshes the mask panel for the current operation: title, brush section, slider, tool
        /// highlights, hint, parameters, the run button's state and the copy button's text. With no
        /// current spec it does nothing.
        /// </summary>
        private void RefreshMaskPanel()
        {
            if (maskPanel == null)
            {
                return;
            }
            OperationSpec spec = _wm.CurrentSpec;
            MaskSession session = canvasSurface.Session;
            if (spec == null)
            {
                return;
            }
            bool opensMask = spec.OpensMaskSession;
            maskPanelTitle.Text = spec.DisplayName;
            Visibility brushVisibility = opensMask ? Visibility.Visible : Visibility.Collapsed;
            // The brush section shows only for operations that open a mask session. A change here
            // invalidates the cached panel size.
            if (brushSection.Visibility != brushVisibility)
            {
                brushSection.Visibility = brushVisibility;
                InvalidateMaskPanelSize();
            }
            // The slider range is 2 to 200 and its value comes from the session, or 24 without
            // one. The guard keeps these assignments from being written back.
            _syncingBrushSlider = true;
            try
            {
                brushSlider.Minimum = 2d;
                brushSlider.Maximum = 200d;
                brushSlider.Value = session == null ? 24d : session.BrushWidth;
            }
            finally
            {
                _syncingBrushSlider = false;
            }
            UpdateBrushSizeText();
            UpdateToolButtons();
            string hint = spec.MaskHint ?? string.Empty;
            // The hint shows only for mask operations whose hint is not empty. The panel size is
            // invalidated only when the hint's visibility or text changed.
            Visibility hintVisibility = opensMask && hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (maskHintText.Visibility != hintVisibility || !string.Equals(maskHintText.Text, hint, StringComparison.Ordinal))
            {
                maskHintText.Text = hint;
                maskHintText.Visibility = hintVisibility;
                InvalidateMaskPanelSize();
            }
            paramsSection.Visibility = opensMask && _wm.HasParams ? Visibility.Visible : Visibility.Collapsed;
            bool hasMask = session != null && session.HasMask;
            CanvasObject active = canvasSurface.ActiveObject;
            // The gate is asked with the current active object, mask strokes and draft. The run
            // button is enabled when the resulting refusal is one the gate treats as actionable.
            GateRefusal refusal = OperationGate.Diagnose(spec, new OperationInputs { HasActiveObject = active != null, HasMaskStrokes = hasMask, Draft = _wm.Draft }, false);
            RefreshSwatchSelection();
            if (runButton != null)
            {
                runButton.IsEnabled = OperationGate.IsActionable(refusal);
                runButton.Content = StringTable.bgg(-533099953);
                FeatureBadge.SetText(runButton, spec.PointsBadgeText);
            }
            if (copyButton != null)
            {
                copyButton.Content = session == null ? StringTable.bgg(-533099980) : StringTable.bgg(-533084638);
                copyButton.ToolTip = session == null ? StringTable.bgg(-533099980) : StringTable.bgg(-533099999);
            }
        }

        /// <summary>
        /// Id of the open board, or null. The rename and close hooks use it to ignore requests for
        /// other boards.
        /// </summary>
        internal string GetOpenBoardId()
        {
            if (_store != null)
            {
                return _store.BoardId;
            }
            return null;
        }

        private void OnBoardListClick(object sender, RoutedEventArgs e)
        {
            ShowBoardList();
        }

        /// <summary>
        /// Returns to the board list: stops the autosave timer and saves, cancels any mask session,
        /// clears the operation and the current board in the view model. _store and the writer lock
        /// are kept, and CloseOpenBoard releases them.
        /// </summary>
        private void ShowBoardList()
        {
            if (_autosaveTimer != null)
            {
                _autosaveTimer.Stop();
            }
            SaveNow();
            if (canvasSurface.IsMaskSessionActive)
            {
                CancelMaskSession();
            }
            _wm.ClearSpec();
            SyncParamsView();
            _wm.SetCurrentBoard(null, null);
            if (boardList != null)
            {
                boardList.RefreshBoards();
            }
            RefreshEditFlow();
        }

        /// <summary>
        /// Fully closes the open board. The order is stop the timer, save, release the lock, clear
        /// the shared session, drop the store, reset the surface, then show the list.
        /// </summary>
        private void CloseOpenBoard()
        {
            if (_store == null)
            {
                ShowBoardList();
                return;
            }
            string boardId = _store.BoardId;
            if (_autosaveTimer != null)
            {
                _autosaveTimer.Stop();
            }
            // Saves while _store is still set. The SaveNow inside the later ShowBoardList is a
            // no-op because _store is null by then.
            SaveNow();
            ReleaseWriterLock();
            CanvasBoardEditingSession.Clear(boardId);
            _store = null;
            _boardReadOnly = false;
            if (readOnlyBanner != null)
            {
                readOnlyBanner.Visibility = Visibility.Collapsed;
            }
            canvasSurface.ResetForNewDocument();
            _wm.CurrentBoardName = null;
            ShowBoardList();
            LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533099985) + boardId, string.Empty, 0);
        }

        /// <summary>
        /// With a mask session active, cancelling it also clears the spec. Otherwise only the spec
        /// is cleared and the flow refreshed.
        /// </summary>
        private void CancelOperation()
        {
            if (canvasSurface.IsMaskSessionActive)
            {
                CancelMaskSession();
                return;
            }
            _wm.ClearSpec();
            RefreshEditFlow();
        }

        private void OnCancelOperationClick(object sender, RoutedEventArgs e)
        {
            CancelOperation();
        }

        /// <summary>
        /// Shows the session's brush width, or the default 24 without a session. It is formatted
        /// with invariant culture.
        /// </summary>
        private void UpdateBrushSizeText()
        {
            if (brushSizeText == null)
            {
                return;
            }
            MaskSession session = canvasSurface.Session;
            double brushWidth = session == null ? 24d : session.BrushWidth;
            brushSizeText.Text = string.Format(CultureInfo.InvariantCulture, StringTable.bgg(-533099786), brushWidth);
        }

        /// <summary>
        /// Highlights the tool button whose tag matches the session's tool and clears the rest. The
        /// clear-mask button is enabled only while the mask has strokes.
        /// </summary>
        private void UpdateToolButtons()
        {
            if (toolButtons == null)
            {
                return;
            }
            MaskSession session = canvasSurface.Session;
            foreach (object child in toolButtons.Children)
            {
                Button button = child as Button;
                if (button == null)
                {
                    continue;
                }
                if (session != null && IsToolTag(button.Tag as string, session.Tool))
                {
                    button.SetResourceReference(Control.BackgroundProperty, StringTable.bgg(-533099802));
                }
                else
                {
                    button.Background = Brushes.Transparent;
                }
            }
            if (clearMaskButton != null)
            {
                clearMaskButton.IsEnabled = session != null && session.HasMask;
            }
        }

        /// <summary>
        /// Clears all strokes from the mask document. The session stays open with its tool and
        /// brush unchanged.
        /// </summary>
        private void OnClearMaskClick(object sender, RoutedEventArgs e)
        {
            MaskSession session = canvasSurface.Session;
            if (session == null)
            {
                return;
            }
            session.Document.Clear();
            LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533099815), string.Empty, 0);
        }

        /// <summary>
        /// Maps a tool button's tag to its tool. Any other tag matches no tool.
        /// </summary>
        private static bool IsToolTag(string tag, CanvasTool tool)
        {
            if (tag == StringTable.bgg(-533099830))
            {
                return tool == CanvasTool.Pen;
            }
            if (tag == StringTable.bgg(-533099856))
            {
                return tool == CanvasTool.Rectangle;
            }
            if (tag == StringTable.bgg(-533099872))
            {
                return tool == CanvasTool.Eraser;
            }
            return false;
        }

        /// <summary>
        /// Positions the visible mask panel beside the active object, or keeps its current place
        /// clamped to the host when nothing is active. A hidden panel only invalidates the cached
        /// size.
        /// </summary>
        private void PositionMaskPanel()
        {
            if (maskPanel == null || canvasHost == null)
            {
                return;
            }
            if (maskPanel.Visibility != Visibility.Visible)
            {
                _panelSizeValid = false;
                return;
            }
            double hostWidth = canvasHost.ActualWidth;
            double hostHeight = canvasHost.ActualHeight;
            if (hostWidth <= 1d || hostHeight <= 1d)
            {
                return;
            }
            if (panelScroller != null)
            {
                // The scroller is capped at the host height minus 360, but never below 120. A host
                // 800 tall allows 440, and a host 400 tall gets the 120 floor.
                panelScroller.MaxHeight = Math.Max(120d, hostHeight - 360d);
            }
            // A host height change of more than half a unit forces a new measurement, since the
            // scroller cap above depends on it.
            if (Math.Abs(_panelSizeHostHeight - hostHeight) > 0.5)
            {
                _panelSizeValid = false;
            }
            Size panelSize = MeasureMaskPanel(hostHeight);
            CanvasObject active = canvasSurface.ActiveObject;
            OverlaySpot spot;
            if (active == null)
            {
                // Canvas.GetLeft is NaN until the panel has been placed. A panel never placed goes
                // to its home spot, and one already placed is kept there and clamped into the
                // host.
                double left = Canvas.GetLeft(maskPanel);
                double top = Canvas.GetTop(maskPanel);
                spot = double.IsNaN(left) || double.IsNaN(top)
                    ? OverlayPlacement.PlaceAtHome(hostWidth, hostHeight, panelSize.Width, panelSize.Height)
                    : OverlayPlacement.ClampToHost(hostWidth, hostHeight, left, top, panelSize.Width, panelSize.Height);
            }
            else
            {
                // With an active object the panel is placed relative to that object's on-screen
                // bounds, converted from canvas units to viewport pixels.
                CanvasRect bounds = canvasSurface.GetBoundsForOverlay(active);
                Point topLeft = canvasSurface.CanvasToViewport(new CanvasPoint(bounds.X, bounds.Y));
                Point bottomRight = canvasSurface.CanvasToViewport(new CanvasPoint(bounds.Right, bounds.Bottom));
                spot = OverlayPlacement.PlacePanel(hostWidth, hostHeight, topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y, panelSize.Width, panelSize.Height);
            }
            Canvas.SetLeft(maskPanel, spot.X);
            Canvas.SetTop(maskPanel, spot.Y);
        }

        /// <summary>
        /// Diagnostic log of where the mask panel appeared. It warns when the panel's screen
        /// rectangle falls outside the monitor work area. Any failure while gathering the data is
        /// logged and ignored.
        /// </summary>
        private void LogMaskPanelPlacement()
        {
            if (maskPanel == null)
            {
                return;
            }
            try
            {
                double left = Canvas.GetLeft(maskPanel);
                double top = Canvas.GetTop(maskPanel);
                // Falls back to the desired size when the panel has not been arranged yet and its
                // actual size is still 0.
                double panelWidth = maskPanel.ActualWidth > 1d ? maskPanel.ActualWidth : maskPanel.DesiredSize.Width;
                double panelHeight = maskPanel.ActualHeight > 1d ? maskPanel.ActualHeight : maskPanel.DesiredSize.Height;
                double hostWidth = canvasHost != null ? canvasHost.ActualWidth : 0d;
                double hostHeight = canvasHost != null ? canvasHost.ActualHeight : 0d;
                string workAreaText = StringTable.bgg(-533099885);
                string insideText = StringTable.bgg(-533173226);
                bool inside = true;
                Rect? workArea = GetMonitorWorkArea();
                if (workArea.HasValue && canvasHost != null && !double.IsNaN(left) && !double.IsNaN(top))
                {
                    Rect area = workArea.Value;
                    workAreaText = string.Format(CultureInfo.InvariantCulture, StringTable.bgg(-533099876), area.Left, area.Top, area.Width, area.Height);
                    Point hostOrigin = canvasHost.TranslatePoint(new Point(0d, 0d), this);
                    // The screen position is the window position plus the host's offset in the
                    // window plus the panel's offset in the host, all in device-independent units.
                    double screenLeft = Left + hostOrigin.X + left;
                    double screenTop = Top + hostOrigin.Y + top;
                    // Allows half a unit of slack on each edge, so rounding at the edges does not
                    // trigger the warning.
                    inside = screenLeft >= area.Left - 0.5 && screenTop >= area.Top - 0.5 && screenLeft + panelWidth <= area.Right + 0.5 && screenTop + panelHeight <= area.Bottom + 0.5;
                    insideText = inside ? StringTable.bgg(-533099665) : StringTable.bgg(-533099680);
                }
                double windowWidth = ActualWidth > 1d ? ActualWidth : Width;
                double windowHeight = ActualHeight > 1d ? ActualHeight : Height;
                string message = string.Format(CultureInfo.InvariantCulture, StringTable.bgg(-533099690),
                    left, top, panelWidth, panelHeight, hostWidth, hostHeight, Left, Top, windowWidth, windowHeight, WindowState, workAreaText, insideText);
                if (inside)
                {
                    LocalLogger.Info(StringTable.bgg(-533175100), message, string.Empty, 0);
                }
                else
                {
                    LocalLogger.Warn(StringTable.bgg(-533175100), message + StringTable.bgg(-533099613), string.Empty, 0);
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533099404) + ex.Message, string.Empty, 0);
            }
        }

        /// <summary>
        /// Returns the work area of the window's monitor in device-independent units, or null when
        /// there is no handle yet or the lookup fails.
        /// </summary>
        private Rect? GetMonitorWorkArea()
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero)
                {
                    return null;
                }
                IntPtr monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
                if (monitor == IntPtr.Zero)
                {
                    return null;
                }
                MonitorInfo info = new MonitorInfo();
                info.Size = Marshal.SizeOf(typeof(MonitorInfo));
                if (!GetMonitorInfo(monitor, ref info))
                {
                    return null;
                }
                DpiHelper.DpiScale scale = DpiHelper.GetDpiScale(this);
                // The monitor rectangle is in physical pixels and is divided by the DPI scale. At
                // 150% a 2880-pixel-wide work area becomes 1920. A scale of about zero counts as
                // 1.
                double scaleX = Math.Abs(scale.ScaleX) < 0.001 ? 1d : scale.ScaleX;
                double scaleY = Math.Abs(scale.ScaleY) < 0.001 ? 1d : scale.ScaleY;
                return new Rect(
                    info.WorkArea.Left / scaleX,
                    info.WorkArea.Top / scaleY,
                    (info.WorkArea.Right - info.WorkArea.Left) / scaleX,
                    (info.WorkArea.Bottom - info.WorkArea.Top) / scaleY);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the cached panel size when valid. Otherwise it measures the panel with unlimited
        /// space and records the host height the size belongs to.
        /// </summary>
        private Size MeasureMaskPanel(double hostHeight)
        {
            if (_panelSizeValid)
            {
                return _panelSize;
            }
            // InvalidateMeasure first, because WPF skips a Measure call with an unchanged
            // constraint when it considers the last result still valid.
            maskPanel.InvalidateMeasure();
            maskPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _panelSize = maskPanel.DesiredSize;
            _panelSizeHostHeight = hostHeight;
            _panelSizeValid = true;
            return _panelSize;
        }

        private void InvalidateMaskPanelSize()
        {
            _panelSizeValid = false;
        }

        private void OnZoomInClick(object sender, RoutedEventArgs e)
        {
            // The zoom step is 1.2 and zoom-out divides by the same factor, so one step in and one
            // step out returns 1.0 to exactly 1.0.
            canvasSurface.ZoomBy(1.2);
        }

        private void OnZoomOutClick(object sender, RoutedEventArgs e)
        {
            canvasSurface.ZoomBy(1d / 1.2);
        }

        private void OnFitClick(object sender, RoutedEventArgs e)
        {
            canvasSurface.FitToContent();
        }

        /// <summary>
        /// Applies the chosen backdrop to the surface and stores it in the toolbox state so the
        /// next window starts with it. A failure to store is only logged.
        /// </summary>
        private void OnBackdropSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            canvasSurface.Backdrop = _wm.CurrentBackdrop;
            IDrareriaToolboxServices services = AttachBridge.Services;
            if (services == null || services.State == null)
            {
                return;
            }
            try
            {
                services.State.CanvasBoardBackdrop = _wm.CurrentBackdrop;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533099433) + ex.Message, string.Empty, 0);
            }
        }

        /// <summary>
        /// Starts an operation on the active object. Mask operations first open a mask session and
        /// stop if the surface refuses. The spec is then recorded and the OpenOperation plan
        /// applied.
        /// </summary>
        private void OnOperationButtonClick(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            OperationSpec spec = button == null ? null : button.Tag as OperationSpec;
            if (spec == null)
            {
                return;
            }
            CanvasObject active = canvasSurface.ActiveObject;
            if (active == null)
            {
                return;
            }
            if (spec.OpensMaskSession && !canvasSurface.BeginMaskSession(spec, active))
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533099448) + spec.Id, string.Empty, 0);
                return;
            }
            // The spec is set before the plan is built, because CollectEditInputs reads it from
            // the view model.
            _wm.SetCurrentSpec(spec);
            ApplyPlan(CanvasEditFlow.OpenOperation(_editState, CollectEditInputs(), spec));
            LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533099481) + spec.Id + StringTable.bgg(-533175039) + active.Name, string.Empty, 0);
        }

        /// <summary>
        /// Shows the current spec and draft in the parameter editor, or clears it. It skips the
        /// work when the same instances are already shown.
        /// </summary>
        private void SyncParamsView()
        {
            if (paramsView == null)
            {
                return;
            }
            if (ReferenceEquals(_shownParamsSpec, _wm.CurrentSpec) && ReferenceEquals(_shownParamsDraft, _wm.Draft))
            {
                return;
            }
            _shownParamsSpec = _wm.CurrentSpec;
            _shownParamsDraft = _wm.Draft;
            if (_wm.CurrentSpec == null)
            {
                paramsView.Clear();
            }
            else
            {
                paramsView.Show(_wm.CurrentSpec, _wm.Draft);
            }
            // New parameter content can change the panel height, so the cached size is dropped.
            InvalidateMaskPanelSize();
        }

        /// <summary>
        /// Switches the session's tool from the clicked button's tag. Unknown tags are logged and
        /// change nothing.
        /// </summary>
        private void OnToolButtonClick(object sender, RoutedEventArgs e)
        {
            MaskSession session = canvasSurface.Session;
            Button button = sender as Button;
            if (session == null || button == null)
            {
                return;
            }
            string tag = button.Tag as string;
            if (tag == StringTable.bgg(-533099830))
            {
                session.Tool = CanvasTool.Pen;
            }
            else if (tag == StringTable.bgg(-533099856))
            {
                session.Tool = CanvasTool.Rectangle;
            }
            else if (tag == StringTable.bgg(-533099872))
            {
                session.Tool = CanvasTool.Eraser;
            }
            else
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533099500) + tag, string.Empty, 0);
                return;
            }
            // The surface refreshes its tool handling before the buttons and the flow are updated
            // to the new tool.
            canvasSurface.RefreshMaskTools();
            UpdateToolButtons();
            RefreshEditFlow();
        }

        /// <summary>
        /// Writes user slider moves into the session's brush width. Programmatic updates are
        /// skipped by the guard, and moves without a session are ignored.
        /// </summary>
        private void OnBrushSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingBrushSlider)
            {
                return;
            }
            MaskSession session = canvasSurface.Session;
            if (session == null)
            {
                return;
            }
            session.BrushWidth = e.NewValue;
            canvasSurface.RefreshMaskBrush();
            UpdateBrushSizeText();
        }

        /// <summary>
        /// Cancels and ends any mask session. The spec is cleared even when no session exists, so
        /// the method also works as a general reset of the operation.
        /// </summary>
        private void CancelMaskSession()
        {
            MaskSession session = canvasSurface.Session;
            if (session != null)
            {
                session.Cancel();
                canvasSurface.EndMaskSession();
            }
            _wm.ClearSpec();
            SyncParamsView();
            RefreshEditFlow();
            LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533099269), string.Empty, 0);
        }

        /// <summary>
        /// Runs the current operation. It validates the inputs, builds the request, creates
        /// placeholder result objects, submits, and then either lands the bytes or records a remote
        /// task id. The finally block always undoes BeginSubmit.
        /// </summary>
        private async void OnRunClick(object sender, RoutedEventArgs e)
        {
            MaskSession session = canvasSurface.Session;
            // During a mask session, the session's spec and target win over the view model and
            // active object, since the session fixes which object is being edited.
            OperationSpec spec = session != null ? session.Spec : _wm.CurrentSpec;
            CanvasObject target = session != null ? session.Target : canvasSurface.ActiveObject;
            ImageObject image = target as ImageObject;
            if (spec == null || image == null)
            {
                return;
            }
            GateRefusal refusal = OperationGate.Diagnose(spec, new OperationInputs
            {
                HasActiveObject = canvasSurface.ActiveObject != null,
                HasMaskStrokes = session != null && session.HasMask,
                Draft = _wm.Draft
            }, false);
            // Any gate refusal stops the run with an explanation from the gate. Nothing has been
            // created or submitted at this point.
            if (refusal != GateRefusal.None)
            {
                LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533070413) + refusal + StringTable.bgg(-533175039) + spec.Id, string.Empty, 0);
                ShowInfo(OperationGate.Explain(refusal, spec));
                return;
            }
            IDrareriaToolboxServices services = AttachBridge.Services;
            // When services exist but there is no active login session, the run stops with an
            // error. When services are null this check is skipped.
            if (services != null && (services.Session == null || !services.Session.HasActiveSession))
            {
                LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533070426), string.Empty, 0);
                ShowError(StringTable.bgg(-533178707));
                return;
            }
            byte[] maskPng;
            if (!TryPrepareMask(spec, image, session, out maskPng))
            {
                return;
            }
            // The large-image confirmation may open a dialog. Declining stops the run before any
            // placeholder exists.
            if (!ConfirmLargeImage(spec, image, session))
            {
                return;
            }
            EditRequest request;
            try
            {
                // Building the request reads the source file from disk. A read failure is reported
                // here instead of after placeholders have been created.
                request = BuildEditRequest(session, spec, image, maskPng);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533070435) + ex.Message, string.Empty, 0);
                ShowError(StringTable.bgg(-533070218) + ex.Message);
                return;
            }
            // A non-blank function name means the result comes back later as a remote task, not
            // directly from this submit.
            bool isRemoteTask = !string.IsNullOrWhiteSpace(spec.FunctionName);
            List<ImageObject> placeholders = CreateResultSlots(spec, image);
            ImageObject primary = placeholders[0];
            // The board id and scene generation are captured before awaiting, so RecordPending can
            // tell whether the board changed or the scene was reset meanwhile.
            string boardId = _store == null ? null : _store.BoardId;
            int generation = canvasSurface.Scene.Generation;
            LocalLogger.Info(StringTable.bgg(-533175100),
                StringTable.bgg(-533070231) + placeholders.Count
                + StringTable.bgg(-533153995) + primary.Id
                + StringTable.bgg(-533070272) + primary.X.ToString(StringTable.bgg(-533174600))
                + StringTable.bgg(-533198094) + primary.Y.ToString(StringTable.bgg(-533174600))
                + StringTable.bgg(-533070259) + primary.Width.ToString(StringTable.bgg(-533174600))
                + StringTable.bgg(-533200548) + primary.Height.ToString(StringTable.bgg(-533174600)),
                string.Empty, 0);
            // The run's own mask session is completed and ended before the submit starts.
            if (session != null)
            {
                session.Complete();
                canvasSurface.EndMaskSession();
            }
            try
            {
                try
                {
                    // Marks the source as busy and the placeholder as submitting, and clears the
                    // operation so the user can continue while the request runs.
                    BeginSubmit(primary, image);
                    EditResult result = await _submitter.SubmitAsync(request, spec);
                    if (isRemoteTask)
                    {
                        // A remote operation must come back as a remote task with an id. Anything
                        // else drops the placeholders and reports an error.
                        if (result.Kind != EditResultKind.RemoteTask || string.IsNullOrWhiteSpace(result.TaskId))
                        {
                            DropProvisionals(placeholders);
                            ShowError(StringTable.bgg(-533070284));
                            return;
                        }
                        // Failed outranks Discarded, which outranks the two success outcomes, so
                        // the toast reflects the worst placeholder.
                        RecordOutcome outcome = RecordPending(placeholders, boardId, generation, result.TaskId);
                        if (outcome == RecordOutcome.Discarded)
                        {
                            ShowError(StringTable.bgg(-533070307));
                        }
                        else if (outcome == RecordOutcome.Failed)
                        {
                            ShowError(StringTable.bgg(-533070136));
                        }
                        else
                        {
                            ShowSuccess(StringTable.bgg(-533119457) + spec.DisplayName + StringTable.bgg(-533069963));
                        }
                        return;
                    }
                    // The user may have deleted the placeholder during the await. The result is
                    // then not landed, and nothing is left to drop.
                    if (!canvasSurface.Scene.Contains(primary))
                    {
                        ShowError(StringTable.bgg(-533069982));
                        return;
                    }
                    byte[] bytes = await _submitter.FetchBytesAsync(result);
                    if (bytes == null)
                    {
                        DropProvisionals(placeholders);
                        ShowError(StringTable.bgg(-533070021));
                        return;
                    }
                    // Landing writes the bytes into the placeholder's planned file. On failure
                    // every placeholder from this run is dropped.
                    if (!await LandResultBytesAsync(primary, bytes))
                    {
                        DropProvisionals(placeholders);
                        ShowError(StringTable.bgg(-533070064) + (spec.OpensMaskSession ? StringTable.bgg(-533194527) + spec.DisplayName + StringTable.bgg(-533069831) : string.Empty));
                        return;
                    }
                    ScheduleAutosave();
                    LocalLogger.Info(StringTable.bgg(-533175100), spec.DisplayName + StringTable.bgg(-533069858) + primary.Id + StringTable.bgg(-533069913) + image.Id + StringTable.bgg(-533171093), string.Empty, 0);
                }
                catch (LordaFen.Bridge.LoginRequiredException)
                {
                    DropProvisionals(placeholders);
                    LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533069928), string.Empty, 0);
                    ShowError(StringTable.bgg(-533178707));
                }
                catch (Exception ex)
                {
                    DropProvisionals(placeholders);
                    LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533127983) + ex.Message, string.Empty, 0);
                    ShowError(StringTable.bgg(-533073793) + ex.Message + (spec.OpensMaskSession ? StringTable.bgg(-533194527) + spec.DisplayName + StringTable.bgg(-533069831) : string.Empty));
                }
            }
            finally
            {
                // EndSubmit is guarded separately, so an error while restoring the UI is logged
                // and does not escape the async void handler.
                try
                {
                    EndSubmit(primary, image);
                }
                catch (Exception ex)
                {
                    LocalLogger.Error(StringTable.bgg(-533175100), StringTable.bgg(-533073810) + ex, string.Empty, 0);
                }
            }
        }

        /// <summary>
        /// Marks a submit as started: the source is flagged busy, the mask layer is hidden, the
        /// placeholder is drawn as submitting, the current operation is cleared and the badge is
        /// updated.
        /// </summary>
        private void BeginSubmit(CanvasObject placeholder, CanvasObject source)
        {
            if (source != null)
            {
                source.HasSubmitInFlight = true;
            }
            _submittingCount++;
            canvasSurface.SetMaskLayerVisible(false);
            if (placeholder != null)
            {
                placeholder.IsSubmitting = true;
                // RebuildWorld makes the surface redraw, so the placeholder's submitting look
                // appears immediately.
                canvasSurface.RebuildWorld();
            }
            _wm.ClearSpec();
            RefreshEditFlow();
            UpdateSubmittingBadge();
        }

        /// <summary>
        /// Reverses BeginSubmit's flags and the counter, which never drops below zero. The mask
        /// layer and spec are left as they are.
        /// </summary>
        private void EndSubmit(CanvasObject placeholder, CanvasObject source)
        {
            if (source != null)
            {
                source.HasSubmitInFlight = false;
            }
            if (_submittingCount > 0)
            {
                _submittingCount--;
            }
            if (placeholder != null)
            {
                placeholder.IsSubmitting = false;
                canvasSurface.RebuildWorld();
            }
            // The run's own mask session was ended before the submit began, so a session open
            // now was started by the user during the wait and is left to the user.
            RefreshEditFlow();
            UpdateSubmittingBadge();
        }

        /// <summary>
        /// The badge's visibility and text come from SubmittingBadgePolicy given the number of
        /// submits in flight.
        /// </summary>
        private void UpdateSubmittingBadge()
        {
            if (submittingBadge == null || submittingText == null)
            {
                return;
            }
            if (!SubmittingBadgePolicy.ShouldShow(_submittingCount))
            {
                submittingBadge.Visibility = Visibility.Collapsed;
                return;
            }
            submittingText.Text = SubmittingBadgePolicy.Text(_submittingCount);
            submittingBadge.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Rasterizes the mask at the image's pixel size and lets the budget policy reject it, hint
        /// about it or allow it. Without a session or strokes it succeeds with a null mask, so the
        /// request carries no mask image.
        /// </summary>
        private bool TryPrepareMask(OperationSpec spec, ImageObject image, MaskSession session, out byte[] maskPng)
        {
            maskPng = null;
            if (session == null || !session.HasMask)
            {
                return true;
            }
            // Dimensions are at least 1, so a degenerate image still yields a valid raster size.
            int width = Math.Max(1, image.PixelWidth);
            int height = Math.Max(1, image.PixelHeight);
            // Gray8 means one byte per pixel, so the raster for a 1000x800 image holds 800,000
            // bytes.
            byte[] gray = MaskRasterizer.ToGray8(session.Document.Shapes, width, height);
            MaskGateResult gate = MaskBudgetPolicy.Decide(spec.MaskDoesNotLimitRender, spec.MaskOverrun, width, height, gray);
            if (gate.Action == MaskGateAction.Reject)
            {
                LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533099286) + gate.Message, string.Empty, 0);
                ShowError(gate.Message);
                return false;
            }
            // A hint only informs: the run continues and the mask is still encoded.
            if (gate.Action == MaskGateAction.Hint)
            {
                LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533099319) + spec.Id, string.Empty, 0);
                ShowInfo(gate.Message);
            }
            maskPng = MaskRasterizer.EncodeGray8Png(gray, width, height);
            return true;
        }

        /// <summary>
        /// Returns false only when the size advice applies and the user declines the dialog.
        /// Choosing to mute stores a mute-until time, so later runs skip the dialog until then.
        /// </summary>
        private bool ConfirmLargeImage(OperationSpec spec, ImageObject image, MaskSession session)
        {
            if (!ImageAdvicePolicy.AdviseImageSize(new ImageAdviceInputs
            {
                RendersWholeImageWithoutMask = spec.RendersWholeImageWithoutMask,
                MaskDoesNotLimitRender = spec.MaskDoesNotLimitRender,
                HasMask = session != null && session.HasMask,
                ImageWidth = image.PixelWidth,
                ImageHeight = image.PixelHeight,
                MutedUntilUtc = ReadLargeImageMutedUntil(),
                NowUtc = DateTime.UtcNow
            }))
            {
                return true;
            }
            bool mute;
            if (!MuteConfirmDialog.Show(this, ImageAdvicePolicy.Message(), out mute))
            {
                LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533099370) + spec.Id, string.Empty, 0);
                return false;
            }
            if (mute)
            {
                SaveLargeImageMutedUntil(ImageAdvicePolicy.MutedUntil(DateTime.UtcNow));
            }
            return true;
        }

        /// <summary>
        /// Null when the toolbox state is unavailable, which the advice policy receives as its
        /// MutedUntilUtc input.
        /// </summary>
        private static DateTime? ReadLargeImageMutedUntil()
        {
            IDrareriaToolboxServices services = AttachBridge.Services;
            if (services != null && services.State != null)
            {
                return services.State.LargeImageEditNoticeMutedUntilUtc;
            }
            return null;
        }

        /// <summary>
        /// Silently does nothing without toolbox state, so the mute is not persisted in that case.
        /// </summary>
        private static void SaveLargeImageMutedUntil(DateTime mutedUntilUtc)
        {
            IDrareriaToolboxServices services = AttachBridge.Services;
            if (services == null || services.State == null)
            {
                return;
            }
            services.State.LargeImageEditNoticeMutedUntilUtc = mutedUntilUtc;
        }

        /// <summary>
        /// Builds the request from the draft and the images. Prompt, model and strength come from
        /// the draft, or null without one. Extra entries are copied key by key, with later keys
        /// overwriting.
        /// </summary>
        private EditRequest BuildEditRequest(MaskSession session, OperationSpec spec, ImageObject image, byte[] maskPng)
        {
            EditRequest request = new EditRequest { OperationId = spec.Id };
            request.Prompt = _wm.Draft == null ? null : _wm.Draft.Prompt;
            request.Model = _wm.Draft == null ? null : _wm.Draft.Model;
            request.Strength = _wm.Draft != null ? _wm.Draft.Strength : null;
            if (_wm.Draft != null)
            {
                foreach (KeyValuePair<string, string> pair in _wm.Draft.Extra)
                {
                    request.Extra[pair.Key] = pair.Value;
                }
            }
            // The source image is attached only when the spec requires it. Its MIME type is read
            // from the bytes, and a failed read throws to the caller's catch.
            if (spec.Requires(ImageRole.Source))
            {
                string sourcePath = image.SourcePath;
                byte[] sourceBytes = File.ReadAllBytes(sourcePath);
                request.AddImage(new ImageInput(ImageRole.Source, sourceBytes, ImageFormatPolicy.MimeOf(sourceBytes))
                {
                    PixelWidth = image.PixelWidth,
                    PixelHeight = image.PixelHeight,
                    LocalPath = sourcePath
                });
            }
            // The mask goes in at the source image's pixel size, matching the raster
            // TryPrepareMask built.
            if (maskPng != null && maskPng.Length != 0)
            {
                request.AddImage(new ImageInput(ImageRole.Mask, maskPng, StringTable.bgg(-533173772))
                {
                    PixelWidth = image.PixelWidth,
                    PixelHeight = image.PixelHeight
                });
            }
            return request;
        }

        /// <summary>
        /// Creates one provisional placeholder per slot that ResultSlotPlan plans for this spec and
        /// source, in plan order. OnRunClick uses the first as the primary result.
        /// </summary>
        private List<ImageObject> CreateResultSlots(OperationSpec spec, ImageObject source)
        {
            List<ResultSlot> slots = ResultSlotPlan.Plan(spec, source);
            List<ImageObject> placeholders = new List<ImageObject>(slots.Count);
            for (int i = 0; i < slots.Count; i++)
            {
                placeholders.Add(CreateProvisional(slots[i]));
            }
            return placeholders;
        }

        /// <summary>
        /// Creates a pending placeholder at the slot's geometry and role, and adds it provisionally
        /// to the scene. Its planned path is in the board folder under its own id, or null without
        /// a store.
        /// </summary>
        private ImageObject CreateProvisional(ResultSlot slot)
        {
            ImageObject placeholder = ImageObject.CreatePending(slot.Name);
            placeholder.Width = slot.Width;
            placeholder.Height = slot.Height;
            placeholder.X = slot.X;
            placeholder.Y = slot.Y;
            placeholder.PendingRole = slot.Role;
            placeholder.SetPlannedPath(_store == null ? null : _store.ImageFilePath(placeholder.Id, StringTable.bgg(-533181684)));
            canvasSurface.Scene.AddProvisional(placeholder);
            return placeholder;
        }

        /// <summary>
        /// Removes a placeholder. If the scene no longer treats it as provisional, it is deleted as
        /// a normal object instead.
        /// </summary>
        private void DropProvisional(ImageObject placeholder)
        {
            if (placeholder == null)
            {
                return;
            }
            if (canvasSurface.Scene.DropProvisional(placeholder))
            {
                return;
            }
            canvasSurface.Scene.Delete(placeholder);
        }

        private void DropProvisionals(IReadOnlyList<ImageObject> placeholders)
        {
            if (placeholders == null)
            {
                return;
            }
            for (int i = 0; i < placeholders.Count; i++)
            {
                DropProvisional(placeholders[i]);
            }
        }

        /// <summary>
        /// Records the task id for every placeholder and returns the worst single outcome. An empty
        /// list counts as Failed.
        /// </summary>
        private RecordOutcome RecordPending(IReadOnlyList<ImageObject> placeholders, string boardId, int generation, string taskId)
        {
            if (placeholders == null || placeholders.Count == 0)
            {
                return RecordOutcome.Failed;
            }
            RecordOutcome outcome = RecordOutcome.Tracked;
            for (int i = 0; i < placeholders.Count; i++)
            {
                outcome = Worse(outcome, RecordPendingOne(placeholders[i], boardId, generation, taskId));
            }
            return outcome;
        }

        /// <summary>
        /// RecordOutcome values rise with severity, so the larger value wins. Tracked followed by
        /// Discarded yields Discarded.
        /// </summary>
        private static RecordOutcome Worse(RecordOutcome current, RecordOutcome next)
        {
            if (next <= current)
            {
                return current;
            }
            return next;
        }

        /// <summary>
        /// Routes the task id to the place where the placeholder now lives: the live scene when
        /// this board is still open and writable, otherwise the board file on disk, otherwise
        /// nowhere.
        /// </summary>
        private RecordOutcome RecordPendingOne(ImageObject placeholder, string boardId, int generation, string taskId)
        {
            switch (PendingRecordPolicy.Plan(_store == null ? null : _store.BoardId, boardId, _closed, !_boardReadOnly && !_storeFailedReadOnly))
            {
                case PendingRecordRoute.LiveScene:
                    ImageObject live = PendingRecordPolicy.FindById(canvasSurface.Scene.Objects, placeholder.Id);
                    if (live == null)
                    {
                        // A placeholder missing from the scene is restored only while the scene
                        // generation still matches the submit. A changed generation counts as
                        // Discarded.
                        if (!PendingRecordPolicy.ShouldRestore(generation, canvasSurface.Scene.Generation))
                        {
                            LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533099151) + placeholder.Id, string.Empty, 0);
                            return RecordOutcome.Discarded;
                        }
                        live = placeholder;
                        canvasSurface.Scene.Restore(live);
                        LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533099174) + placeholder.Id, string.Empty, 0);
                    }
                    // PendingTaskId is stamped on the live object, and autosave is scheduled so
                    // the id is persisted. ResumePendingTasks finds it again after the board is
                    // reopened and makes the same TrackPendingTask call.
                    live.PendingTaskId = taskId;
                    ScheduleAutosave();
                    TaskPoller.GetInstance().TrackPendingTask(taskId);
                    return RecordOutcome.Tracked;
                case PendingRecordRoute.BoardFile:
                    // The board is no longer open here, so the task id is written straight into
                    // that board's file.
                    return RecordIntoBoardFile(boardId, placeholder, taskId);
                default:
                    LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533099229) + placeholder.Id, string.Empty, 0);
                    return RecordOutcome.Failed;
            }
        }

        /// <summary>
        /// Writes the pending record into another board's file under that board's own writer mutex,
        /// taken just for this write. If the mutex cannot be had, nothing is written and the result
        /// is Failed.
        /// </summary>
        private RecordOutcome RecordIntoBoardFile(string boardId, ImageObject placeholder, string taskId)
        {
            if (_boardCatalog == null)
            {
                return RecordOutcome.Failed;
            }
            Mutex writerLock = CanvasBoardWriterLock.TryAcquire(boardId);
            try
            {
                if (writerLock == null)
                {
                    LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533099256) + boardId + StringTable.bgg(-533175039) + taskId, string.Empty, 0);
                    return RecordOutcome.Failed;
                }
                // Opens a fresh store for the board id and upserts the placeholder record with its
                // task id, without going through the window's _store.
                if (_boardCatalog.Open(boardId).UpsertObject(PendingRecordPolicy.RecordFor(placeholder, taskId)))
                {
                    LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533099043) + boardId + StringTable.bgg(-533175039) + placeholder.Id, string.Empty, 0);
                    return RecordOutcome.WrittenToBoard;
                }
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533099092) + boardId + StringTable.bgg(-533175039) + taskId, string.Empty, 0);
                return RecordOutcome.Failed;
            }
            finally
            {
                // The mutex is released in finally, so an exception from Open or UpsertObject
                // still frees it.
                CanvasBoardWriterLock.Release(writerLock);
            }
        }

        /// <summary>
        /// TaskPoller callback. It lands results for this task into matching scene objects, tallies
        /// the outcomes, refreshes and saves when anything changed, and shows one toast. Everything
        /// runs in a catch-all, since this is an async void handler.
        /// </summary>
        private async void OnTaskStatusChanged(string taskId, TaskRunState state, IReadOnlyList<TaskResultItem> items)
        {
            try
            {
                IReadOnlyList<LandingResult> results = await _resultLanding.ApplyAsync(canvasSurface.Scene.Objects, taskId, state, items);
                int landed = 0;
                int unlocked = 0;
                int failed = 0;
                string firstFailure = null;
                for (int i = 0; i < results.Count; i++)
                {
                    LandingResult result = results[i];
                    if (result.Kind == LandingKind.Landed)
                    {
                        landed++;
                        // Rewritten files invalidate the surface's cached bitmap for that path, so
                        // the new pixels are drawn.
                        if (result.FileOverwritten)
                        {
                            OnResultFileOverwritten(result.ResultPath);
                        }
                    }
                    else if (result.Kind == LandingKind.Unlocked)
                    {
                        unlocked++;
                    }
                    else if (result.Kind == LandingKind.Failed)
                    {
                        failed++;
                        if (firstFailure == null)
                        {
                            firstFailure = result.Reason;
                        }
                    }
                }
                // No object in this scene matched the task, for example when it belongs to another
                // board, so only a log line is written.
                if (landed == 0 && unlocked == 0 && failed == 0)
                {
                    LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533073866) + taskId, string.Empty, 0);
                    return;
                }
                canvasSurface.RebuildWorld();
                SyncObjectList();
                RefreshEditFlow();
                ScheduleAutosave();
                // Toast priority: landed results win over unlocked ones, which win over failures.
                // Only the first failure's reason is shown.
                if (landed > 0)
                {
                    ShowSuccess(landed == results.Count ? StringTable.bgg(-533073782) : StringTable.bgg(-533073723));
                }
                else if (unlocked > 0)
                {
                    ShowError(StringTable.bgg(-533073561));
                }
                else
                {
                    ShowError(firstFailure);
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Error(StringTable.bgg(-533175100), StringTable.bgg(-533073648) + ex, string.Empty, 0);
            }
        }

        /// <summary>
        /// Re-registers every task id still stamped on loaded objects, so results finishing while
        /// the board was closed can land after it reopens.
        /// </summary>
        private void ResumePendingTasks()
        {
            List<string> taskIds = PendingResultLanding.PendingTaskIds(canvasSurface.Scene.Objects);
            for (int i = 0; i < taskIds.Count; i++)
            {
                LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533099125) + taskIds[i], string.Empty, 0);
                TaskPoller.GetInstance().TrackPendingTask(taskIds[i]);
            }
        }

        /// <summary>
        /// Drops the surface's cached bitmap for the rewritten file and passes the path to the view
        /// model's object filter.
        /// </summary>
        private void OnResultFileOverwritten(string path)
        {
            canvasSurface.InvalidateBitmap(path);
            _wm.SetObjectsFilter(path);
        }

        /// <summary>
        /// Lands bytes from a direct result into the target placeholder and refreshes the scene. It
        /// returns false when landing did not report Landed.
        /// </summary>
        private async Task<bool> LandResultBytesAsync(ImageObject target, byte[] bytes)
        {
            LandingResult result = await _resultLanding.WriteAsync(target, bytes);
            if (result.Kind != LandingKind.Landed)
            {
                LocalLogger.Error(StringTable.bgg(-533175100), StringTable.bgg(-533073853) + result.Reason, string.Empty, 0);
                return false;
            }
            if (result.FileOverwritten)
            {
                OnResultFileOverwritten(result.ResultPath);
            }
            canvasSurface.RebuildWorld();
            SyncObjectList();
            RefreshEditFlow();
            return true;
        }

        /// <summary>
        /// Keyboard shortcuts: text fields are skipped entirely, Escape settles an Escape plan, and
        /// Ctrl+V works even during a mask session. Copy, reorder and delete are blocked in a mask
        /// session and need a selection.
        /// </summary>
        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (IsTextInputFocused())
            {
                return;
            }
            if (e.Key == Key.Escape)
            {
                ApplyPlan(CanvasEditFlow.Escape(_editState, CollectEditInputs()));
                e.Handled = true;
                return;
            }
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            // Paste is not blocked here during a mask session. EnsureCanImport inside Paste
            // refuses it and says why.
            if (ctrl && RealKey(e) == Key.V)
            {
                Paste();
                e.Handled = true;
                return;
            }
            if (canvasSurface.IsMaskSessionActive)
            {
                return;
            }
            if (ctrl && RealKey(e) == Key.C)
            {
                CopySelection();
                e.Handled = true;
                return;
            }
            IReadOnlyList<CanvasObject> selected = canvasSurface.SelectedObjects;
            if (selected.Count == 0)
            {
                return;
            }
            bool noModifiers = Keyboard.Modifiers == ModifierKeys.None;
            CanvasShortcutKey shortcutKey = ToShortcutKey(RealKey(e));
            ReorderKind reorderKind;
            // The policy decides from the key, the modifiers and the selection count whether a
            // bracket key maps to a reorder.
            if (CanvasShortcutPolicy.TryResolveReorder(shortcutKey, ctrl, noModifiers, selected.Count, out reorderKind))
            {
                Reorder(reorderKind);
                e.Handled = true;
                return;
            }
            if (CanvasShortcutPolicy.IsDelete(shortcutKey, noModifiers))
            {
                DeleteSelection();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Maps WPF keys to the shortcut policy's keys. Backspace counts as Delete as well.
        /// </summary>
        private static CanvasShortcutKey ToShortcutKey(Key key)
        {
            if (key == Key.OemCloseBrackets)
            {
                return CanvasShortcutKey.CloseBracket;
            }
            if (key == Key.OemOpenBrackets)
            {
                return CanvasShortcutKey.OpenBracket;
            }
            if (key == Key.Delete || key == Key.Back)
            {
                return CanvasShortcutKey.Delete;
            }
            return CanvasShortcutKey.Other;
        }

        /// <summary>
        /// With an IME active, or with Alt held, WPF reports ImeProcessed or System and puts the
        /// actual key in another property. That key is returned here.
        /// </summary>
        private static Key RealKey(KeyEventArgs e)
        {
            if (e.Key == Key.ImeProcessed)
            {
                return e.ImeProcessedKey;
            }
            if (e.Key == Key.System)
            {
                return e.SystemKey;
            }
            return e.Key;
        }

        /// <summary>
        /// True while a text box or password box has keyboard focus, so typing there never triggers
        /// canvas shortcuts.
        /// </summary>
        private static bool IsTextInputFocused()
        {
            return Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase || Keyboard.FocusedElement is PasswordBox;
        }

        /// <summary>
        /// Suppresses the menu during a mask session or when the right-click hits no object.
        /// Right-clicking an unselected object makes it active first, so the menu acts on it.
        /// </summary>
        private void OnCanvasContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (canvasSurface.IsMaskSessionActive)
            {
                e.Handled = true;
                return;
            }
            CanvasObject hit = canvasSurface.HitTestMouse();
            if (hit == null)
            {
                e.Handled = true;
                return;
            }
            if (!canvasSurface.IsSelected(hit))
            {
                canvasSurface.ActiveObject = hit;
            }
            // Reordering works on a single object, so it is enabled only when exactly one object
            // is selected.
            SetReorderMenuEnabled(canvasSurface.SelectedObjects.Count == 1);
        }

        /// <summary>
        /// Menu items with a string Tag are the reorder items and follow the flag. Other items are
        /// left as they are.
        /// </summary>
        private void SetReorderMenuEnabled(bool enabled)
        {
            ContextMenu menu = canvasSurface.ContextMenu;
            if (menu == null)
            {
                return;
            }
            foreach (object item in menu.Items)
            {
                MenuItem menuItem = item as MenuItem;
                if (menuItem != null && menuItem.Tag is string)
                {
                    menuItem.IsEnabled = enabled;
                }
            }
        }

        /// <summary>
        /// Maps the clicked item's tag to a reorder kind. Unknown tags are logged and ignored.
        /// </summary>
        private void OnReorderMenuClick(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            string tag = menuItem == null ? null : menuItem.Tag as string;
            if (string.IsNullOrEmpty(tag))
            {
                return;
            }
            if (tag == StringTable.bgg(-533098906))
            {
                Reorder(ReorderKind.UpOne);
                return;
            }
            if (tag == StringTable.bgg(-533098926))
            {
                Reorder(ReorderKind.DownOne);
                return;
            }
            if (tag == StringTable.bgg(-533098916))
            {
                Reorder(ReorderKind.ToTop);
                return;
            }
            if (tag == StringTable.bgg(-533098936))
            {
                Reorder(ReorderKind.ToBottom);
                return;
            }
            LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533098951) + tag, string.Empty, 0);
        }

        private void OnDeleteMenuClick(object sender, RoutedEventArgs e)
        {
            DeleteSelection();
        }

        /// <summary>
        /// Moves only the active object in the stacking order. The log line is written only when
        /// the scene reports a change.
        /// </summary>
        private void Reorder(ReorderKind kind)
        {
            CanvasObject active = canvasSurface.ActiveObject;
            if (active == null)
            {
                return;
            }
            if (canvasSurface.Scene.Reorder(active, kind))
            {
                LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533098978) + active.Name + StringTable.bgg(-533175039) + kind, string.Empty, 0);
            }
        }

        /// <summary>
        /// Deletes all selected objects in one call. The count and single name are read before
        /// DeleteMany, so the log describes what was removed.
        /// </summary>
        private void DeleteSelection()
        {
            IReadOnlyList<CanvasObject> selected = canvasSurface.SelectedObjects;
            if (selected.Count == 0)
            {
                return;
            }
            int count = selected.Count;
            string name = count == 1 ? selected[0].Name : null;
            if (canvasSurface.Scene.DeleteMany(selected))
            {
                LocalLogger.Info(StringTable.bgg(-533175100), name != null
                    ? StringTable.bgg(-533098765) + name
                    : StringTable.bgg(-533098765) + count + StringTable.bgg(-533098784), string.Empty, 0);
            }
        }

        private void OnSendToCdrMenuClick(object sender, RoutedEventArgs e)
        {
            SendToCdr();
        }

        /// <summary>
        /// Sends the selected importable images to the Cdr target, reporting how many were sent and
        /// skipped. With nothing importable it only shows info, worded differently when some were
        /// skipped.
        /// </summary>
        private void SendToCdr()
        {
            int skipped;
            List<ImageObject> images = CanvasToCdrPlan.PickImportable(canvasSurface.Scene.Objects, canvasSurface.IsSelected, out skipped);
            if (images.Count == 0)
            {
                ShowInfo(skipped > 0 ? StringTable.bgg(-533098830) + skipped + StringTable.bgg(-533098845) : StringTable.bgg(-533098795));
                return;
            }
            try
            {
                // CanvasToCdrPlan.Plan turns the picked images into the import request. Failures
                // are reported through ShowCdrFailure, like the grab path.
                CdrTaskResult result = CdrServiceLocator.Target.ImportImages(CanvasToCdrPlan.Plan(images));
                if (!result.Ok)
                {
                    LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533098866) + result.Outcome + StringTable.bgg(-533175039) + result.Message, string.Empty, 0);
                    ShowCdrFailure(result);
                    return;
                }
                LocalLogger.Info(StringTable.bgg(-533175100), StringTable.bgg(-533098866) + images.Count + StringTable.bgg(-533098649) + skipped + StringTable.bgg(-533171093), string.Empty, 0);
                string message;
                if (skipped <= 0)
                {
                    message = StringTable.bgg(-533098668) + images.Count + StringTable.bgg(-533098683);
                }
                else
                {
                    message = StringTable.bgg(-533098668) + images.Count + StringTable.bgg(-533098710) + skipped + StringTable.bgg(-533098511);
                }
                ShowSuccess(message);
            }
            catch (Exception ex)
            {
                LocalLogger.Error(StringTable.bgg(-533175100), StringTable.bgg(-533098540) + ex, string.Empty, 0);
                ShowError(StringTable.bgg(-533128914) + ex.Message);
            }
        }

        /// <summary>
        /// Asks the toolbox, through its messenger, to show help by sending a ValueHolder with a
        /// null value. A failure is only logged.
        /// </summary>
        private void OnHelpLinkMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ToolboxMessenger.Current.Send<ValueHolder>(new ValueHolder(null));
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(StringTable.bgg(-533175100), StringTable.bgg(-533098569) + ex.Message, string.Empty, 0);
            }
        }

        /// <summary>
        /// During a mask session, undo applies to mask strokes rather than the scene, so a drawing
        /// slip does not undo board edits.
        /// </summary>
        private void OnUndoExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (canvasSurface.IsMaskSessionActive)
            {
                canvasSurface.UndoMask();
            }
            else
            {
                canvasSurface.Scene.Undo();
            }
            e.Handled = true;
        }

        private void OnRedoExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (canvasSurface.IsMaskSessionActive)
            {
                canvasSurface.RedoMask();
            }
            else
            {
                canvasSurface.Scene.Redo();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Reports false when the surface is not assigned yet. Otherwise it asks the mask document
        /// or the scene, whichever undo would currently target.
        /// </summary>
        private void OnUndoCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (canvasSurface == null)
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = canvasSurface.IsMaskSessionActive ? canvasSurface.Session.Document.CanUndo : canvasSurface.Scene.CanUndo;
        }

        private void OnRedoCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (canvasSurface == null)
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = canvasSurface.IsMaskSessionActive ? canvasSurface.Session.Document.CanRedo : canvasSurface.Scene.CanRedo;
        }

        /// <summary>
        /// Mirrors the task-center notification flag into the view model. Errors are ignored.
        /// </summary>
        private void OnTaskCenterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                _wm.HasTaskNotification = TaskCenterState.GetInstance().HasNotification;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Where a result for an image is written: its existing source path, or for a placeholder
        /// without one, a board file named after its id. Null when no board is open.
        /// </summary>
        private string ResolveLandingPath(ImageObject image)
        {
            if (string.IsNullOrWhiteSpace(image.SourcePath))
            {
                if (_store == null)
                {
                    return null;
                }
                return _store.ImageFilePath(image.Id, StringTable.bgg(-533181684));
            }
            return image.SourcePath;
        }

        /// <summary>
        /// Remote result URLs are fetched through the same submitter used for direct results.
        /// </summary>
        private Task<byte[]> FetchRemoteBytes(string url)
        {
            return _submitter.FetchBytesAsync(EditResult.FromUrl(url));
        }

        /// <summary>
        /// A new delegate for the same method on the same instance compares equal to the one added
        /// in the constructor, so this removes that listener.
        /// </summary>
        private void OnClosedRemoveTaskListener(object sender, EventArgs e)
        {
            TaskPoller.GetInstance().RemoveTaskStatusListener(new Action<string, TaskRunState, IReadOnlyList<TaskResultItem>>(OnTaskStatusChanged));
        }

        private void OnCanvasBoardSessionClosed(object sender, EventArgs e)
        {
            // The static hook is dropped only if it still points at this window.
            Action deleted = CanvasBoardEditingSession.BoardDeleted;
            if (deleted != null && deleted.Target == this)
            {
                CanvasBoardEditingSession.BoardDeleted = null;
            }
        }

        private void OnBoardDeleted()
        {
            if (boardList != null)
            {
                boardList.RefreshBoards();
            }
        }

        /// <summary>
        /// Scene edits refresh the list and the flow and also schedule an autosave. Selection
        /// changes below do not save, since the selection is not part of the snapshot.
        /// </summary>
        private void OnSceneChanged(object sender, EventArgs e)
        {
            SyncObjectList();
            RefreshEditFlow();
            ScheduleAutosave();
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            SyncObjectList();
            RefreshEditFlow();
        }

        private void OnViewportChanged(object sender, EventArgs e)
        {
            OnViewportUpdated();
        }

        private void OnActiveBoundsChanged(object sender, EventArgs e)
        {
            RefreshEditFlow();
        }

        private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            RefreshEditFlow();
        }

        /// <summary>
        /// The panel's own size changed, so the cached size is dropped. The layout is re-run only
        /// while the panel is visible.
        /// </summary>
        private void OnMaskPanelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            InvalidateMaskPanelSize();
            if (maskPanel.Visibility == Visibility.Visible)
            {
                RefreshEditFlow();
            }
        }

        private void OnMaskSessionChanged(object sender, EventArgs e)
        {
            RefreshEditFlow();
        }

        /// <summary>
        /// Parameter edits can change whether the gate allows a run, so the whole panel, including
        /// the run button, is refreshed.
        /// </summary>
        private void OnParamsChanged(object sender, EventArgs e)
        {
            RefreshMaskPanel();
        }

        private void OnWindowStateChanged(object sender, EventArgs e)
        {
            UpdateMaximizeButton();
        }

        /// <summary>
        /// Handles a rename of the open board: updates the name, saves it with the snapshot at once
        /// and refreshes the list. It returns false for any other board so the caller handles that
        /// case.
        /// </summary>
        private bool OnRenameOpenBoard(string boardId, string newName)
        {
            if (boardId != GetOpenBoardId())
            {
                return false;
            }
            _wm.CurrentBoardName = newName;
            SaveNow();
            if (boardList != null)
            {
                boardList.RefreshBoards();
            }
            return true;
        }

        /// <summary>
        /// Closes the board only when it is the one open here, and reports through the return value
        /// whether it did.
        /// </summary>
        private bool OnCloseOpenBoard(string boardId)
        {
            if (boardId != GetOpenBoardId())
            {
                return false;
            }
            CloseOpenBoard();
            return true;
        }

        /// <summary>
        /// The timer is stopped on the first tick, so one burst of changes produces exactly one
        /// save.
        /// </summary>
        private void OnAutosaveTick(object sender, EventArgs e)
        {
            _autosaveTimer.Stop();
            SaveNow();
        }

        private void OnSendToCdrClick(object sender, RoutedEventArgs e)
        {
            SendToCdr();
        }

        private sealed partial class ToastState
        {
            public CanvasBoardWindow Window;
            public string Message;
            public ToastKind Kind;
            public int DurationMs;
            /// <summary>
            /// Generation stamped by ShowToast. OnFadeCompleted compares it with the window's
            /// counter to see whether this toast is still the latest.
            /// </summary>
            public int Generation;

            /// <summary>
            /// Re-enters ShowToast on the UI thread with the captured arguments.
            /// </summary>
            public void Reshow()
            {
                this.Window.ShowToast(this.Message, this.Kind, this.DurationMs);
            }

            public void OnFadeCompleted(object sender, EventArgs e)
            {
                // A newer toast shown during the fade keeps the border visible.
                if (this.Generation == this.Window._toastGeneration && this.Window.toastBorder != null)
                {
                    this.Window.toastBorder.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Pairs a selection-bar button with its operation and scope. A null Spec marks the send
        /// button.
        /// </summary>
        private sealed class OperationButton
        {
            public Button Button;
            public OperationSpec Spec;
            public SelectionScope Scope;
        }

        private sealed partial class ActivateRequest
        {
            public string BoardId;

            /// <summary>
            /// Runs on the UI thread after the dispatcher hop in ShowOrActivate, repeating the call
            /// with the original board id.
            /// </summary>
            public void Run()
            {
                ShowOrActivate(this.BoardId);
            }
        }

        /// <summary>
        /// Outcomes of recording a pending task, ordered by severity so Worse can keep the
        /// numerically larger one.
        /// </summary>
        private enum RecordOutcome
        {
            Tracked = 0,
            WrittenToBoard = 1,
            Discarded = 2,
            Failed = 3
        }

        /// <summary>
        /// Managed form of the Win32 RECT. C# structs are sequential by default, so the field order
        /// must stay Left, Top, Right, Bottom for marshaling.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Managed form of the Win32 MINMAXINFO. The five points must keep this order, because
        /// WndProc reads and writes the native struct through it.
        /// </summary>
        private struct MinMaxInfo
        {
            public NativePoint Reserved;
            public NativePoint MaxSize;
            public NativePoint MaxPosition;
            public NativePoint MinTrackSize;
            public NativePoint MaxTrackSize;
        }

        /// <summary>
        /// Managed form of the Win32 MONITORINFO. Size must hold Marshal.SizeOf of this struct
        /// before GetMonitorInfo is called.
        /// </summary>
        private struct MonitorInfo
        {
            public int Size;
            public NativeRect MonitorArea;
            public NativeRect WorkArea;
            public int Flags;
        }
    }
}
