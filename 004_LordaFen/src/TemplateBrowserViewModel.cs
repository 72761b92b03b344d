/*
 * Runs a template browser panel. It fetches the template list, loads cover thumbnails in the
 * background and, when a template is picked, fetches its detail and keeps it in an in-memory
 * cache. From that detail it builds the variable choices, resolution options, image slots and
 * free-text input. Slots are filled by exporting the current CorelDRAW selection to a local file.
 * On submit those files are uploaded first, then one request carries the variables, resolution,
 * text and slot file ids, and the returned task id is offered in a toast. Downloaded images are
 * decoded off the UI thread and applied through the dispatcher captured in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Corel.Interop.VGCore;
using LordaFen;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Common.Models.DTOs;
using LordaFen.Views;
using DrareriaInterface.Cdr;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DrareriaShared.UI.Controls;
using SilverUtil.Logging;

/// <summary>
/// Prompt 模板主界面 + 模板信息弹窗
/// </summary>
internal sealed partial class TemplateBrowserViewModel : ViewModelBase
{
    /// <summary>
    /// One request sender serves the list, detail and submit calls.
    /// </summary>
    private readonly ProxyRequestSender2 _api = new ProxyRequestSender2();
    private IVGApplication _app;
    /// <summary>
    /// Owns the token of the current thumbnail loop; each list reload cancels and replaces it, so
    /// only one loop keeps running.
    /// </summary>
    private CancellationTokenSource _coverCts;
    /// <summary>
    /// Stays null until a list load returns items, and is replaced by an empty dictionary on each
    /// such load. While it is null, GoToDetail still fetches details but caches nothing.
    /// </summary>
    private Dictionary<string, PromptTemplateDetailDto> _detailCache;
    private ObservableCollection<TemplateViewModel> _templates;
    /// <summary>
    /// Starts true so IsEmpty is false before the first load finishes, and the empty state does not
    /// flash while the list is being fetched.
    /// </summary>
    private bool _isLoadingTemplates = true;
    private bool _isDetailLoading;
    private PromptTemplateDetailDto _currentTemplate;
    private bool _isGridView;
    private ObservableCollection<VariableViewModel> _variableSelections;
    private string _selectedResolution;
    private List<string> _resolutionOptions;
    private bool _isResolutionVisible;
    private ObservableCollection<CaptureSlotViewModel> _imageSlots;
    private string _userText;
    private bool _isUserTextVisible;
    private string _userTextLabel;
    private string _userTextPlaceholder;
    private int _userTextMaxLength;
    private bool _isSubmitting;
    private bool _canSubmit;
    private bool _isShowingDetail;
    private readonly RelayCommand<TemplateViewModel> _goToDetailCommand;
    private readonly RelayCommand _goBackCommand;
    private readonly RelayCommand _submitCommand;
    private readonly RelayCommand _toggleViewModeCommand;
    private readonly RelayCommand _refreshCommand;
    private readonly RelayCommand _openTemplateInfoCommand;
    private readonly RelayCommand<string> _showExampleImageCommand;
    private ImageSource _exampleOverlayImage;
    private bool _isExampleImageLoading;
    private bool _isExampleOverlayOpen;
    private ImageSource _infoCoverImage;
    private bool _isInfoCoverLoading;
    private ImageSource _infoEffectImage;
    private bool _isInfoEffectLoading;
    /// <summary>
    /// Captured on the constructing thread, which is the UI thread, so background image loads can
    /// apply their results there.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    public TemplateBrowserViewModel()
    {
        // May be null when there is no application object; later calls fall back to
        // AttachBridge.CdrApplication at the time they run.
        _app = AttachBridge.CdrApplication;
        // 后台加载图片完成后仍能切回主线程更新模板卡片的 ImageSource 属性。
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        _goToDetailCommand = new RelayCommand<TemplateViewModel>(GoToDetail);
        _goBackCommand = new RelayCommand(GoBack);
        // The command's CanExecute checks only IsSubmitting; the fuller readiness check is
        // published separately through CanSubmit.
        _submitCommand = new RelayCommand(DoSubmit, CanExecuteSubmit);
        _toggleViewModeCommand = new RelayCommand(ToggleViewMode);
        _refreshCommand = new RelayCommand(DoLoadTemplatesRefresh);
        _openTemplateInfoCommand = new RelayCommand(OpenTemplateInfo);
        _showExampleImageCommand = new RelayCommand<string>(ShowExampleImage);

        Templates = new ObservableCollection<TemplateViewModel>();
        VariableSelections = new ObservableCollection<VariableViewModel>();
        ImageSlots = new ObservableCollection<CaptureSlotViewModel>();

        // Fire-and-forget: DoLoadTemplates catches its own exceptions and always clears the
        // loading flag.
        _ = DoLoadTemplates();
    }

    #region 属性

    public ObservableCollection<TemplateViewModel> Templates
    {
        get => _templates;
        private set
        {
            _templates = value;
            RaisePropertyChanged(nameof(Templates));
            // IsEmpty is computed from both Templates and IsLoadingTemplates, so both setters
            // raise it.
            RaisePropertyChanged(nameof(IsEmpty));
        }
    }

    public bool IsLoadingTemplates
    {
        get => _isLoadingTemplates;
        private set
        {
            _isLoadingTemplates = value;
            RaisePropertyChanged(nameof(IsLoadingTemplates));
            RaisePropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>
    /// True only when loading has finished and the list holds zero items; during a load it is false
    /// whatever the count.
    /// </summary>
    public bool IsEmpty => !IsLoadingTemplates && Templates != null && Templates.Count == 0;

    public bool IsDetailLoading
    {
        get => _isDetailLoading;
        private set { _isDetailLoading = value; RaisePropertyChanged(nameof(IsDetailLoading)); }
    }

    public bool IsShowingDetail
    {
        get => _isShowingDetail;
        private set
        {
            // The equality guard stops IsShowingList from being raised when nothing changed.
            if (_isShowingDetail == value) return;
            _isShowingDetail = value;
            RaisePropertyChanged(nameof(IsShowingDetail));
            RaisePropertyChanged(nameof(IsShowingList));
        }
    }

    public bool IsShowingList => !IsShowingDetail;

    public bool IsGridView
    {
        get => _isGridView;
        set
        {
            if (_isGridView == value) return;
            _isGridView = value;
            RaisePropertyChanged(nameof(IsGridView));
            RaisePropertyChanged(nameof(IsListView));
        }
    }

    public bool IsListView => !IsGridView;

    public PromptTemplateDetailDto CurrentTemplate
    {
        get => _currentTemplate;
        private set
        {
            _currentTemplate = value;
            RaisePropertyChanged(nameof(CurrentTemplate));
        }
    }

    public ObservableCollection<VariableViewModel> VariableSelections
    {
        get => _variableSelections;
        private set
        {
            _variableSelections = value;
            RaisePropertyChanged(nameof(VariableSelections));
        }
    }

    /// <summary>
    /// Every change re-runs RecalcCanSubmit, including the null assigned when a template has no
    /// resolution options.
    /// </summary>
    public string SelectedResolution
    {
        get => _selectedResolution;
        set
        {
            _selectedResolution = value;
            RaisePropertyChanged(nameof(SelectedResolution));
            RecalcCanSubmit();
        }
    }

    public List<string> ResolutionOptions
    {
        get => _resolutionOptions;
        private set
        {
            _resolutionOptions = value;
            RaisePropertyChanged(nameof(ResolutionOptions));
        }
    }

    public bool IsResolutionVisible
    {
        get => _isResolutionVisible;
        private set
        {
            _isResolutionVisible = value;
            RaisePropertyChanged(nameof(IsResolutionVisible));
        }
    }

    public ObservableCollection<CaptureSlotViewModel> ImageSlots
    {
        get => _imageSlots;
        private set
        {
            _imageSlots = value;
            RaisePropertyChanged(nameof(ImageSlots));
        }
    }

    public string UserText
    {
        get => _userText;
        set
        {
            _userText = value;
            RaisePropertyChanged(nameof(UserText));
        }
    }

    public bool IsUserTextVisible
    {
        get => _isUserTextVisible;
        private set
        {
            _isUserTextVisible = value;
            RaisePropertyChanged(nameof(IsUserTextVisible));
        }
    }

    public string UserTextLabel
    {
        get => _userTextLabel;
        private set
        {
            _userTextLabel = value;
            RaisePropertyChanged(nameof(UserTextLabel));
        }
    }

    public string UserTextPlaceholder
    {
        get => _userTextPlaceholder;
        private set
        {
            _userTextPlaceholder = value;
            RaisePropertyChanged(nameof(UserTextPlaceholder));
        }
    }

    public int UserTextMaxLength
    {
        get => _userTextMaxLength;
        private set
        {
            _userTextMaxLength = value;
            RaisePropertyChanged(nameof(UserTextMaxLength));
        }
    }

    public bool IsSubmitting
    {
        get => _isSubmitting;
        private set
        {
            _isSubmitting = value;
            RaisePropertyChanged(nameof(IsSubmitting));
            // CanExecuteSubmit reads IsSubmitting, so the command must be re-queried whenever this
            // flag changes.
            _submitCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanSubmit
    {
        get => _canSubmit;
        private set
        {
            _canSubmit = value;
            RaisePropertyChanged(nameof(CanSubmit));
            // Re-queries the submit command alongside the property so bound buttons refresh
            // together.
            _submitCommand.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand<TemplateViewModel> GoToDetailCommand => _goToDetailCommand;
    public RelayCommand GoBackCommand => _goBackCommand;
    public RelayCommand SubmitCommand => _submitCommand;
    public RelayCommand ToggleViewModeCommand => _toggleViewModeCommand;
    public RelayCommand RefreshCommand => _refreshCommand;
    public RelayCommand OpenTemplateInfoCommand => _openTemplateInfoCommand;
    public RelayCommand<string> ShowExampleImageCommand => _showExampleImageCommand;

    // 例图浮层属性
    public ImageSource ExampleOverlayImage
    {
        get => _exampleOverlayImage;
        set { _exampleOverlayImage = value; RaisePropertyChanged(nameof(ExampleOverlayImage)); }
    }

    public bool IsExampleImageLoading
    {
        get => _isExampleImageLoading;
        set
        {
            _isExampleImageLoading = value;
            RaisePropertyChanged(nameof(IsExampleImageLoading));
            RaisePropertyChanged(nameof(IsExampleImageLoaded));
        }
    }

    /// <summary>
    /// Has no setter of its own; the IsExampleImageLoading setter raises it.
    /// </summary>
    public bool IsExampleImageLoaded => !_isExampleImageLoading;

    public bool IsExampleOverlayOpen
    {
        get => _isExampleOverlayOpen;
        set { _isExampleOverlayOpen = value; RaisePropertyChanged(nameof(IsExampleOverlayOpen)); }
    }

    // 信息弹窗图片属性
    public ImageSource InfoCoverImage
    {
        get => _infoCoverImage;
        set { _infoCoverImage = value; RaisePropertyChanged(nameof(InfoCoverImage)); }
    }

    public bool IsInfoCoverLoading
    {
        get => _isInfoCoverLoading;
        set { _isInfoCoverLoading = value; RaisePropertyChanged(nameof(IsInfoCoverLoading)); }
    }

    public ImageSource InfoEffectImage
    {
        get => _infoEffectImage;
        set { _infoEffectImage = value; RaisePropertyChanged(nameof(InfoEffectImage)); }
    }

    public bool IsInfoEffectLoading
    {
        get => _isInfoEffectLoading;
        set { _isInfoEffectLoading = value; RaisePropertyChanged(nameof(IsInfoEffectLoading)); }
    }

    #endregion

    #region 模板列表

    /// <summary>
    /// Rebuilds Templates from the server response on the UI thread. It then resets the detail
    /// cache and starts the background thumbnail loop. A missing login is ignored silently; other
    /// failures are logged and shown as a toast.
    /// </summary>
    private async Task DoLoadTemplates()
    {
        try
        {
            IsLoadingTemplates = true;
            // ConfigureAwait(true) resumes on the UI thread, which the bound ObservableCollection
            // requires.
            var response = await _api.GetTemplatesAsync().ConfigureAwait(true);
            // Cleared only after the response arrives, so the old list stays visible during the
            // request and is kept when the request throws.
            Templates.Clear();
            // A null response or item list leaves Templates empty and skips both the cache reset
            // and the thumbnail loop.
            if (response?.Items != null)
            {
                foreach (var t in response.Items)
                {
                    var vm = new TemplateViewModel
                    {
                        TemplateId = t.TemplateId,
                        TemplateKey = t.TemplateKey,
                        Title = t.Title,
                        Subtitle = t.Subtitle,
                        ShortDescription = t.ShortDescription,
                        BillingPoints = t.BillingPoints,
                        ProviderModel = t.ProviderModel,
                        Scene = t.Scene,
                        CoverUrl = t.Cover?.Url
                    };
                    Templates.Add(vm);
                }

                // 列表加载完成后清空旧缓存，后续打开详情按需请求
                _detailCache = new Dictionary<string, PromptTemplateDetailDto>();
                StartVisibleThumbnailLoading();
            }
        }
        catch (LoginRequiredException)
        {
            // 未登录跳过
        }
        catch (Exception ex)
        {
            LocalLogger.Error(PromptTemplateTabLogger.CategoryName, "加载模板列表失败: " + ex.Message);
            ToastNotifier.ShowToast(GetOwnerWindowHandle(), "加载模板列表失败: " + ex.Message, true, 4000);
        }
        finally
        {
            // Runs on success and on failure, so IsEmpty can become true after a failed or empty
            // load.
            IsLoadingTemplates = false;
        }
    }

    /// <summary>
    /// 在后台按列表顺序逐个加载模板缩略图，重新加载列表时取消上一轮。
    /// </summary>
    private void StartVisibleThumbnailLoading()
    {
        // Cancels and disposes the previous loop's source before making a new one, so two loops
        // never write covers at the same time.
        _coverCts?.Cancel();
        _coverCts?.Dispose();
        _coverCts = new CancellationTokenSource();
        var token = _coverCts.Token;
        // Works on a snapshot so a reload that clears Templates mid-loop cannot break the
        // enumeration.
        var coverSnapshot = Templates.ToList();

        // Covers load one after another on a pool thread; each view model gets the dispatcher so
        // it can set its image on the UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var vm in coverSnapshot)
                {
                    // Cancellation is checked between items, so a reload stops the loop after the
                    // cover in progress.
                    token.ThrowIfCancellationRequested();
                    await vm.LoadCoverAsync(_dispatcher, token);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    #endregion

    #region 详情

    /// <summary>
    /// Opens the detail view for one template. It uses the cached detail if present, otherwise
    /// fetches it while a loading indicator is shown for at least 500 ms. It then builds every
    /// input from the detail and shows the view.
    /// </summary>
    private async void GoToDetail(TemplateViewModel item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.TemplateId))
            return;

        // 重置提交状态和输入文本
        IsSubmitting = false;
        UserText = string.Empty;

        var templateId = item.TemplateId;

        // 仅内存缓存
        var cache = _detailCache;
        PromptTemplateDetailDto cached = null;
        if (cache != null && cache.TryGetValue(templateId, out var c))
            cached = c;

        if (cached == null)
        {
            IsDetailLoading = true;
            var started = DateTimeOffset.UtcNow;
            try
            {
                var detail = await _api.GetTemplateDetailAsync(templateId).ConfigureAwait(true);
                cached = detail;
                if (cached != null && cache != null)
                    cache[cached.TemplateId] = cached;
            }
            catch (LoginRequiredException)
            {
                IsDetailLoading = false;
                return;
            }
            catch (Exception ex)
            {
                IsDetailLoading = false;
                LocalLogger.Error(PromptTemplateTabLogger.CategoryName, "加载模板详情失败: " + ex.Message);
                ToastNotifier.ShowToast(GetOwnerWindowHandle(), "加载模板详情失败: " + ex.Message, true, 4000);
                return;
            }
            finally
            {
                // Sets a minimum visible loading time. A request that took 120 ms waits another
                // 380 ms; one over 500 ms does not wait. The finally also runs on the error paths,
                // after IsDetailLoading was cleared.
                var elapsedMs = (DateTimeOffset.UtcNow - started).TotalMilliseconds;
                if (elapsedMs < 500)
                    await Task.Delay((int)(500 - elapsedMs)).ConfigureAwait(true);
            }
        }

        // Covers a fetch that succeeded but returned null.
        if (cached == null)
        {
            IsDetailLoading = false;
            ToastNotifier.ShowToast(GetOwnerWindowHandle(), "无法获取模板详情", true, 3000);
            return;
        }

        // Set before the builders, so the RecalcCanSubmit run from the SelectedResolution setter
        // sees a non-null template.
        CurrentTemplate = cached;
        BuildVariableSelections(cached);
        BuildResolutionOptions(cached);
        BuildImageSlots(cached);
        BuildUserTextInput(cached);

        // Yields to the dispatcher once so the property changes raised by the builders are
        // processed before the view switches.
        await Task.Delay(1).ConfigureAwait(true);

        IsShowingDetail = true;
        IsDetailLoading = false;

        // Final recalculation after all collections are rebuilt. Earlier runs during the build
        // could still see the previous template's slots.
        RecalcCanSubmit();
    }

    /// <summary>
    /// Leaves the variable, slot and resolution state in place; the next GoToDetail rebuilds all of
    /// them.
    /// </summary>
    private void GoBack()
    {
        IsShowingDetail = false;
        CurrentTemplate = null;
    }

    /// <summary>
    /// Each variable's initial value is its default or, when the default is blank, the first
    /// option. For example, a blank default with options [a, b] selects a.
    /// </summary>
    private void BuildVariableSelections(PromptTemplateDetailDto data)
    {
        if (data.PromptVariables == null || data.PromptVariables.Count == 0)
        {
            VariableSelections = new ObservableCollection<VariableViewModel>();
            return;
        }

        var list = new ObservableCollection<VariableViewModel>();
        foreach (var v in data.PromptVariables)
        {
            var defaultValue = v.DefaultValue;
            if (string.IsNullOrWhiteSpace(defaultValue) && v.Options != null && v.Options.Count > 0)
                defaultValue = v.Options[0].Value;

            list.Add(new VariableViewModel
            {
                Key = v.Key,
                Label = v.Label,
                Description = v.Description,
                Required = v.Required,
                Options = v.Options ?? new List<VariableOptionDto>(),
                SelectedValue = defaultValue
            });
        }
        VariableSelections = list;
    }

    /// <summary>
    /// Shows the resolution picker only when it is enabled and has options. The default is used
    /// only if it appears in the list; any other value falls back to the first option.
    /// </summary>
    private void BuildResolutionOptions(PromptTemplateDetailDto data)
    {
        var res = data.OutputOptions?.Resolution;
        if (res == null || !res.Enabled || res.Options == null || res.Options.Count == 0)
        {
            IsResolutionVisible = false;
            // Also triggers RecalcCanSubmit through the setter.
            SelectedResolution = null;
            ResolutionOptions = null;
            return;
        }
        IsResolutionVisible = true;
        ResolutionOptions = new List<string>(res.Options);
        SelectedResolution = !string.IsNullOrWhiteSpace(res.DefaultValue) && res.Options.Contains(res.DefaultValue)
            ? res.DefaultValue
            : res.Options[0];
    }

    /// <summary>
    /// Builds slots in ascending SlotIndex order, whatever order the server sent.
    /// </summary>
    private void BuildImageSlots(PromptTemplateDetailDto data)
    {
        if (data.ImageSlots == null || data.ImageSlots.Count == 0)
        {
            ImageSlots = new ObservableCollection<CaptureSlotViewModel>();
            return;
        }

        var list = new ObservableCollection<CaptureSlotViewModel>();
        foreach (var slot in data.ImageSlots.OrderBy(s => s.SlotIndex))
        {
            var vm = new CaptureSlotViewModel
            {
                SlotIndex = slot.SlotIndex,
                SlotKey = slot.SlotKey,
                Title = slot.Title,
                Description = slot.Description,
                Required = slot.Required,
                MaxCount = slot.MaxCount,
                ExampleUrl = slot.Example?.Url
            };
            // Each command closes over its own slot view model, so a button captures into the slot
            // it belongs to.
            vm.CaptureCommand = new RelayCommand(() => DoSelectImage(vm));
            // Any slot property change, such as HasFile, re-evaluates CanSubmit.
            vm.PropertyChanged += OnSlotPropertyChanged;
            list.Add(vm);
        }
        ImageSlots = list;
    }

    /// <summary>
    /// When the input is disabled only the visibility flag changes; the label, placeholder and
    /// limit keep their previous values while hidden.
    /// </summary>
    private void BuildUserTextInput(PromptTemplateDetailDto data)
    {
        var input = data.UserTextInput;
        if (input == null || !input.Enabled)
        {
            IsUserTextVisible = false;
            return;
        }
        IsUserTextVisible = true;
        UserTextLabel = input.Label ?? "需求描述";
        UserTextPlaceholder = !string.IsNullOrWhiteSpace(input.Placeholder) ? "例如: " + input.Placeholder : string.Empty;
        // Falls back to 200 characters when the template gives no maximum.
        UserTextMaxLength = input.MaxLength ?? 200;
    }

    private void OnSlotPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        RecalcCanSubmit();
    }

    /// <summary>
    /// Entry point for the view: replacing a slot's file runs the same capture path as the slot's
    /// command.
    /// </summary>
    internal void HandleSlotFileChanged(CaptureSlotViewModel slot)
    {
        DoSelectImage(slot);
    }

    internal void OnSlotRemoveRequested(CaptureSlotViewModel slot)
    {
        ClearSlot(slot);
    }

    /// <summary>
    /// Deletes the exported file and resets every slot field. Because TempFileId is also cleared,
    /// an image added later is uploaded again.
    /// </summary>
    private void ClearSlot(CaptureSlotViewModel slot)
    {
        if (slot == null) return;
        DeleteLocalFile(slot.LocalImagePath);
        slot.LocalImagePath = null;
        slot.TempFileId = null;
        slot.HasFile = false;
        slot.PreviewImage = null;
        RecalcCanSubmit();
    }

    /// <summary>
    /// Opens the overlay at once with the placeholder, then swaps in the downloaded image through
    /// OnCoverLoaded; a blank url does nothing.
    /// </summary>
    private void ShowExampleImage(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        ExampleOverlayImage = LoadingPlaceholderBitmap();
        IsExampleImageLoading = true;
        IsExampleOverlayOpen = true;
        _ = LoadImageAsync(url, OnCoverLoaded);
    }

    #endregion

    #region 提交

    /// <summary>
    /// Returns false when the feature notice is not accepted, which stops the submission.
    /// </summary>
    private bool EnsureNoticeAccepted()
    {
        return IntroNoticeService.ShowNoticeIfNotAccepted(AiFeatureKind.PromptTemplate);
    }

    /// <summary>
    /// Submits the current template. It validates, uploads any slot images that have no temp id
    /// yet, and builds and sends the request. It then refreshes the task list and offers a toast
    /// action that sends the task id through the messenger.
    /// </summary>
    private async void DoSubmit()
    {
        // Guards against a second submit while one is running and against a submit with no
        // template shown.
        if (IsSubmitting || CurrentTemplate == null) return;
        if (!EnsureNoticeAccepted()) return;

        var owner = GetOwnerWindowHandle();
        if (!ValidateBeforeSubmit(out var errorMsg))
        {
            ToastNotifier.ShowToast(owner, errorMsg, true, 4000);
            return;
        }

        IsSubmitting = true;
        BusyIndicator.Show(owner, "正在提交任务...");
        try
        {
            // Snapshots the slots that still need uploading. After a partial failure, slots that
            // already got a TempFileId are skipped on retry.
            foreach (var slot in ImageSlots.Where(s => s.HasFile && string.IsNullOrWhiteSpace(s.TempFileId)).ToList())
            {
                // No ConfigureAwait, so the loop resumes on the UI context and slot updates stay
                // on the UI thread.
                var tempFileId = await UploadInputImageAsync(slot.LocalImagePath);
                slot.TempFileId = tempFileId;
                // The local export is removed once the server holds the file; the slot then relies
                // only on TempFileId.
                DeleteLocalFile(slot.LocalImagePath);
                slot.LocalImagePath = null;
            }

            var request = new PromptTemplateSubmitRequest
            {
                TemplateId = CurrentTemplate.TemplateId,
                SourceChannel = "hold_client",
                UserText = string.IsNullOrWhiteSpace(UserText) ? null : UserText.Trim()
            };
            // VariableInputs stays null when the template has no variables; blank selections are
            // omitted from the dictionary.
            if (VariableSelections.Count > 0)
            {
                request.VariableInputs = new Dictionary<string, string>();
                foreach (var v in VariableSelections)
                {
                    if (!string.IsNullOrWhiteSpace(v.SelectedValue))
                        request.VariableInputs[v.Key] = v.SelectedValue;
                }
            }
            if (IsResolutionVisible && !string.IsNullOrWhiteSpace(SelectedResolution))
            {
                request.OutputOptions = new SubmitOutputOptionsDto
                {
                    Resolution = SelectedResolution
                };
            }

            // ImageInputs is always a list, in SlotIndex order, holding only slots that have both
            // a file and a temp id.
            request.ImageInputs = new List<ImageInputDto>();
            foreach (var slot in ImageSlots.OrderBy(s => s.SlotIndex))
            {
                if (!slot.HasFile || string.IsNullOrWhiteSpace(slot.TempFileId))
                    continue;
                request.ImageInputs.Add(new ImageInputDto
                {
                    SlotIndex = slot.SlotIndex,
                    SlotKey = slot.SlotKey,
                    TempFileId = slot.TempFileId
                });
            }

            var response = await _api.SubmitAsync(request).ConfigureAwait(true);
            var taskId = response?.TaskId;
            // Only a non-empty task id refreshes the task list and offers the toast action;
            // otherwise the user is told to check later.
            if (!string.IsNullOrWhiteSpace(taskId))
            {
                TaskPoller.GetInstance().ReloadCurrentPageAsync();
                ToastNotifier.ShowToast(owner, "任务已发送，前往「我的任务」查看进度",
                    () => ToolboxMessenger.Current.Send(new ValueHolder(taskId)), ToastKind.Info, 4500, "查看");
            }
            else
            {
                ToastNotifier.ShowToast(owner, "提交已收到，但任务编号为空，请稍后到「我的任务」查看", true, 4000);
            }
        }
        catch (Exception ex)
        {
            LocalLogger.Error(PromptTemplateTabLogger.CategoryName, "提交任务失败: " + ex.Message);
            ToastNotifier.ShowToast(owner, "提交任务失败: " + ex.Message, true, 4000);
        }
        finally
        {
            // Runs on every path after IsSubmitting was set, so the busy indicator never stays up
            // after a failure.
            BusyIndicator.Hide();
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Applies the same checks as RecalcCanSubmit in the same order and returns the first failure
    /// as a message. An untitled slot is named by its index, for example slot 2 gives "分镜 2".
    /// </summary>
    private bool ValidateBeforeSubmit(out string error)
    {
        error = null;
        if (CurrentTemplate == null)
        {
            error = "未获取到任务详情";
            return false;
        }
        foreach (var slot in ImageSlots)
        {
            if (slot.Required && !slot.HasFile)
            {
                error = "请补充必填配图: " + (slot.Title ?? string.Format("分镜 {0}", slot.SlotIndex));
                return false;
            }
        }
        foreach (var v in VariableSelections)
        {
            if (v.Required && string.IsNullOrWhiteSpace(v.SelectedValue))
            {
                error = "请选择必填参数: " + (v.Label ?? v.Key);
                return false;
            }
        }
        // At least one image is needed even when no slot is marked required.
        if (!ImageSlots.Any(s => s.HasFile))
        {
            error = "请至少添加一张配图";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Mirrors ValidateBeforeSubmit but only sets the flag; it is false while submitting or when no
    /// template is shown.
    /// </summary>
    private void RecalcCanSubmit()
    {
        if (IsSubmitting || CurrentTemplate == null)
        {
            CanSubmit = false;
            return;
        }
        foreach (var slot in ImageSlots)
        {
            if (slot.Required && !slot.HasFile)
            {
                CanSubmit = false;
                return;
            }
        }
        foreach (var v in VariableSelections)
        {
            if (v.Required && string.IsNullOrWhiteSpace(v.SelectedValue))
            {
                CanSubmit = false;
                return;
            }
        }
        if (!ImageSlots.Any(s => s.HasFile))
        {
            CanSubmit = false;
            return;
        }
        CanSubmit = true;
    }

    /// <summary>
    /// Fills the slot with the shape selected in CorelDRAW: it is exported to a local PNG that
    /// the next submit uploads. A slot that already had a picture gets the new one.
    /// </summary>
    private void DoSelectImage(CaptureSlotViewModel slot)
    {
        // IsCapturing blocks a second export into the same slot while one is running.
        if (slot == null || slot.IsCapturing) return;
        var owner = GetOwnerWindowHandle();
        // With an application object, only the first shape of the active selection is exported.
        var shape = (_app ?? AttachBridge.CdrApplication)?.ActiveSelectionRange?.Shapes.First;
        // In the shell (no application object) the selection is exported through the bridge.
        var cdr = (_app ?? AttachBridge.CdrApplication) == null ? CdrServiceLocator.Connected : null;
        // Nothing selected by either route gives a toast, and the slot is left unchanged.
        if (shape == null && (cdr == null || cdr.GetSelectionCount() == 0))
        {
            ToastNotifier.ShowToast(owner, "请先在 CorelDRAW 中选中要作为配图的对象", true, 3000);
            return;
        }

        slot.IsCapturing = true;
        try
        {
            // The bridge route exports the selection as PNG; the application route exports the
            // shape as PNG at 300 dpi under a file name built from the slot index.
            var path = cdr != null ? LordaFen.Services.ImageTools.SelectedBitmapExport.Export(cdr, false, ".png", 2048, out _, out _)
                : ExportShapeImage(shape, "prompt_slot_" + slot.SlotIndex, ReservedMarker2.ExportFormat.Png, 300);
            if (string.IsNullOrWhiteSpace(path))
            {
                ToastNotifier.ShowToast(owner, "导出选中对象失败", true, 3000);
                return;
            }
            // The previous export is deleted before the new path is stored. TempFileId is reset so
            // the new picture is uploaded on the next submit.
            DeleteLocalFile(slot.LocalImagePath);
            slot.LocalImagePath = path;
            slot.TempFileId = null;
            slot.PreviewImage = LoadLocalBitmap(path);
            // HasFile is set last so the recalculation it triggers sees the path and preview
            // already in place.
            slot.HasFile = true;
        }
        catch (Exception ex)
        {
            LocalLogger.Error(PromptTemplateTabLogger.CategoryName, "导出配图失败: " + ex.Message);
            ToastNotifier.ShowToast(owner, "导出选中对象失败: " + ex.Message, true, 3000);
        }
        finally
        {
            // Cleared on success, on an empty path and on failure, so the slot can capture again.
            slot.IsCapturing = false;
        }
    }

    /// <summary>
    /// Uploads a slot picture to the server's temp files and returns its temp_file_id.
    /// </summary>
    private static Task<string> UploadInputImageAsync(string localPath)
    {
        // Runs the blocking upload on a pool thread. Its exceptions reach DoSubmit's catch through
        // the awaited task.
        return Task.Run(() => LordaFen.Services.ImageTools.VectorizeProSubmit.UploadImageAndGetTempFileId(localPath, PromptTemplateTabLogger.CategoryName));
    }

    private string ExportShapeImage(Shape shape, string fileName, ReservedMarker2.ExportFormat format, int dpi)
    {
        return ReservedMarker2.ExportShape(_app, shape, fileName, format, dpi, 2048);
    }

    /// <summary>
    /// Downloads and decodes a bitmap. OnLoad decodes at once so the stream is not needed
    /// afterwards, and Freeze makes it usable from any thread. An empty url, empty data or any
    /// exception gives null.
    /// </summary>
    internal static BitmapImage DownloadBitmap(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        try
        {
            var bytes = AttachBridge.Services.Http?.GetBytes(url, 30000);
            if (bytes == null || bytes.Length == 0)
                return null;

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new global::System.IO.MemoryStream(bytes);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// OnLoad reads the whole file during EndInit so the file is not held open and can be deleted
    /// later. A missing file or a decode failure gives null.
    /// </summary>
    private static BitmapImage LoadLocalBitmap(string localPath)
    {
        if (string.IsNullOrWhiteSpace(localPath) || !global::System.IO.File.Exists(localPath))
            return null;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new global::System.Uri(localPath, global::System.UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private static void DeleteLocalFile(string localPath)
    {
        ReservedMarker2.DeleteFile(localPath);
    }

    /// <summary>
    /// Shows placeholders and starts both image downloads before ShowDialog blocks. The downloads
    /// finish through the dispatcher, which keeps running while the modal window is open.
    /// </summary>
    private void OpenTemplateInfo()
    {
        if (CurrentTemplate == null) return;

        InfoCoverImage = LoadingPlaceholderBitmap();
        InfoEffectImage = LoadingPlaceholderBitmap();
        IsInfoCoverLoading = true;
        IsInfoEffectLoading = true;

        try
        {
            var win = new TemplateInfoWindow { DataContext = this };
            var ownerHandle = GetOwnerWindowHandle();
            // The owner is set only when a host handle was found.
            if (ownerHandle != IntPtr.Zero)
                new global::System.Windows.Interop.WindowInteropHelper(win).Owner = ownerHandle;

            LoadImageAsync(CurrentTemplate.Cover?.Url, OnInfoCoverLoaded);
            LoadImageAsync(CurrentTemplate.EffectImage?.Url, OnInfoEffectLoaded);

            win.ShowDialog();
        }
        catch (Exception ex)
        {
            LocalLogger.Error(PromptTemplateTabLogger.CategoryName, "打开模板信息失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Downloads and decodes on a pool thread and passes the frozen bitmap to apply on the
    /// dispatcher at Background priority. When the url is blank or the download yields nothing,
    /// apply is not called.
    /// </summary>
    private async Task LoadImageAsync(string url, Action<ImageSource> apply)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        try
        {
            var bmp = await Task.Run(() =>
            {
                try
                {
                    byte[] data = AttachBridge.Services.Http?.GetBytes(url, 30000);
                    if (data == null || data.Length == 0) return null;
                    var t = new BitmapImage();
                    t.BeginInit();
                    t.CacheOption = BitmapCacheOption.OnLoad;
                    t.StreamSource = new global::System.IO.MemoryStream(data);
                    t.EndInit();
                    t.Freeze();
                    return t;
                }
                catch { return null; }
            });

            if (bmp != null)
                _dispatcher.BeginInvoke(new Action(() => apply(bmp)), DispatcherPriority.Background);
        }
        catch { }
    }

    /// <summary>
    /// Shared by all instances and created on first use. If creating it throws, it stays null and
    /// the next call tries again.
    /// </summary>
    private static BitmapImage _placeholderBitmap;
    private static BitmapImage LoadingPlaceholderBitmap()
    {
        if (_placeholderBitmap != null) return _placeholderBitmap;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new global::System.Uri("pack://application:,,,/LordaFen;component/Resources/Images/picture.png");
            bmp.CacheOption = BitmapCacheOption.Default;
            bmp.EndInit();
            _placeholderBitmap = bmp;
        }
        catch { }
        return _placeholderBitmap;
    }

    /// <summary>
    /// Prefers the host service's window handle, then the application window. Any failure returns
    /// IntPtr.Zero, which toasts and dialogs receive as their owner.
    /// </summary>
    private IntPtr GetOwnerWindowHandle()
    {
        try
        {
            var hostService = CdrServiceLocator.Current;
            if (hostService != null)
                return hostService.GetHostWindowHandle();
            var app = _app ?? AttachBridge.CdrApplication;
            return app?.AppWindow != null ? new IntPtr(app.AppWindow.Handle) : IntPtr.Zero;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    private bool CanExecuteSubmit()
    {
        return !IsSubmitting;
    }

    private void ToggleViewMode()
    {
        IsGridView = !IsGridView;
    }

    /// <summary>
    /// Wraps the async load for the command, which takes a void method.
    /// </summary>
    private void DoLoadTemplatesRefresh()
    {
        _ = DoLoadTemplates();
    }

    /// <summary>
    /// Used by the example overlay: it puts the downloaded image in place and clears the loading
    /// flag.
    /// </summary>
    private void OnCoverLoaded(ImageSource img)
    {
        ExampleOverlayImage = img;
        IsExampleImageLoading = false;
    }

    /// <summary>
    /// Applies the info dialog's cover image and ends its loading state.
    /// </summary>
    private void OnInfoCoverLoaded(ImageSource img)
    {
        InfoCoverImage = img;
        IsInfoCoverLoading = false;
    }

    /// <summary>
    /// Applies the info dialog's effect image and ends its loading state.
    /// </summary>
    private void OnInfoEffectLoaded(ImageSource img)
    {
        InfoEffectImage = img;
        IsInfoEffectLoading = false;
    }
    #endregion
}
