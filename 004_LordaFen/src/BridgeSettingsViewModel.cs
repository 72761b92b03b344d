/*
 * View model behind the bridge panel: it holds the automatic-recognition parameters, the
 * auto/manual tab state, the manual bridge mode, the real-time preview switch and the commands
 * that edit selected bridges. Rotate, align, lengthen and shorten all go through
 * ExecuteBridgeCommand and differ only by the string key passed in. Manual mode can change in two
 * ways. The public IsManualMode setter updates the hint and also tells the host to switch, while
 * SetIsManualModeWithoutNotifyHost only updates local state; ShowBridgeResultToast uses the
 * second. Width and Kerf changes re-raise the derived EffectiveWidth values.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DrareriaInterface.Cdr;
using Newtonsoft.Json.Linq;
using DrareriaShared.UI.Controls;
using LordaFen.Common;

/// <summary>
/// 留位边面板的 ViewModel
/// 职责：显示参数 → 执行识别 → 处理结果与错误
/// </summary>
internal sealed partial class BridgeSettingsViewModel : ViewModelBase
{
    public BridgeSettingsViewModel()
    {
        // With keepTargetAlive false, MvvmLight's RelayCommand holds its handler's target through
        // a weak reference, so these commands do not keep the view model alive on their own.
        RunCommand = new RelayCommand(Run, keepTargetAlive: false);
        WeldCommand = new RelayCommand(WeldSelected, keepTargetAlive: false);
        DeleteBridgesCommand = new RelayCommand(DeleteSelectedBridges, keepTargetAlive: false);
        // Seven editing commands share one handler; the string key alone tells
        // ExecuteBridgeCommand which operation to ask for.
        RotateCcwCommand = new RelayCommand(() => ExecuteBridgeCommand("rotate_ccw"), keepTargetAlive: false);
        RotateCwCommand = new RelayCommand(() => ExecuteBridgeCommand("rotate_cw"), keepTargetAlive: false);
        AlignAutoCommand = new RelayCommand(() => ExecuteBridgeCommand("auto"), keepTargetAlive: false);
        AlignHorizontalCommand = new RelayCommand(() => ExecuteBridgeCommand("horizontal"), keepTargetAlive: false);
        AlignVerticalCommand = new RelayCommand(() => ExecuteBridgeCommand("vertical"), keepTargetAlive: false);
        LengthenCommand = new RelayCommand(() => ExecuteBridgeCommand("lengthen"), keepTargetAlive: false);
        ShortenCommand = new RelayCommand(() => ExecuteBridgeCommand("shorten"), keepTargetAlive: false);
        SelectAutoTabCommand = new RelayCommand(SelectAutoTab, keepTargetAlive: false);
        SelectManualTabCommand = new RelayCommand(SelectManualTab, keepTargetAlive: false);
        // 实时预览开关初始化（异步检测宿主能力）
        InitRealtimePreviewCapability();
        RegisterManualBridgePushes();
    }

    // ════════════════════════════════════════════════════════════════
    //  RunCommand
    // ════════════════════════════════════════════════════════════════

    public RelayCommand RunCommand { get; private set; }

    /// <summary>
    /// Starts as true, so the panel opens on the manual tab. This tab flag is separate from
    /// _isManualMode: switching tabs never changes the bridge mode.
    /// </summary>
    private bool _isManualTabSelected = true;

    // ════════════════════════════════════════════════════════════════
    //  自动 / 手动 Tab 切换（留位边面板顶部切换栏）
    // ════════════════════════════════════════════════════════════════

    /// <summary>true = 手动 Tab，false = 自动 Tab</summary>
    public bool IsManualTabSelected
    {
        get => _isManualTabSelected;
        private set
        {
            // The equality guard stops repeated clicks on the same tab from raising change
            // notifications again.
            if (_isManualTabSelected == value) return;
            _isManualTabSelected = value;
            RaisePropertyChanged(nameof(IsManualTabSelected));
            // IsAutoTabSelected has no field or setter of its own and is computed from the same
            // field, so it has to be notified here as well.
            RaisePropertyChanged(nameof(IsAutoTabSelected));
        }
    }

    /// <summary>true = 自动 Tab</summary>
    public bool IsAutoTabSelected => !_isManualTabSelected;

    public RelayCommand SelectAutoTabCommand { get; private set; }
    public RelayCommand SelectManualTabCommand { get; private set; }

    private void SelectAutoTab()
    {
        IsManualTabSelected = false;
    }

    private void SelectManualTab()
    {
        IsManualTabSelected = true;
    }

    // ════════════════════════════════════════════════════════════════
    //  实时预览开关 + 能力检测
    // ════════════════════════════════════════════════════════════════

    private bool _isRealtimePreview = true;
    /// <summary>实时预览；默认开启</summary>
    public bool IsRealtimePreview
    {
        get => _isRealtimePreview;
        set
        {
            if (_isRealtimePreview == value) return;
            // Only turning the switch on is refused when the host lacks support; turning it off is
            // always accepted.
            if (!_isRealtimePreviewSupported && value)
            {
                // 不支持就不允许打开
                return;
            }
            _isRealtimePreview = value;
            RaisePropertyChanged(nameof(IsRealtimePreview));
        }
    }

    /// <summary>
    /// Starts as true and can only change through the private setter below.
    /// </summary>
    private bool _isRealtimePreviewSupported = true;
    /// <summary>宿主是否支持实时预览（true 才能开启开关）</summary>
    public bool IsRealtimePreviewSupported
    {
        get => _isRealtimePreviewSupported;
        private set
        {
            if (_isRealtimePreviewSupported == value) return;
            _isRealtimePreviewSupported = value;
            RaisePropertyChanged(nameof(IsRealtimePreviewSupported));
            // RealtimePreviewHint's text depends on this flag, so the UI must re-read it whenever
            // the flag changes.
            RaisePropertyChanged(nameof(RealtimePreviewHint));
        }
    }

    /// <summary>UI tooltip：能用 / 显示降级提示</summary>
    public string RealtimePreviewHint
    {
        get
        {
            if (!_isRealtimePreviewSupported)
                return "宿主暂不支持阴影图形实时预览，开关默认锁住。请升级到 v0.10 后启用。";
            return "开启后留边目标（红线+断口）与断口（绿线）将随参数 / 选区变化实时刷新";
        }
    }

    /// <summary>按当前手动模式显示或隐藏提示，并通知手动留边模式变化</summary>
    private void UpdateManualModeHint()
    {
        // Both manual-mode paths call this after the field has changed, so the hint and the raised
        // event always carry the new value.
        if (_isManualMode)
            BridgeHintPresenter.ShowHint();
        else
            BridgeHintPresenter.HideHint();
        LordaFen.AttachBridge.RaiseManualBridgeModeChanged(_isManualMode);
    }

    /// <summary>当前处于手动模式时关闭手动模式</summary>
    internal void DisableManualModeIfSet()
    {
        if (!_isManualMode) return;
        IsManualMode = false;
    }

    /// <summary>
    /// Unlike the public IsRealtimePreview setter, this skips the host-support check, so it can set
    /// the value to true even while IsRealtimePreviewSupported is false.
    /// </summary>
    private void SetIsRealtimePreviewWithoutNotifyHost(bool value)
    {
        if (_isRealtimePreview == value) return;
        _isRealtimePreview = value;
        RaisePropertyChanged(nameof(IsRealtimePreview));
    }

    /// <summary>把宿主返回的 caps JSON 转成 int</summary>
    private static int ParseBridgeCaps(string jsonOrNumber)
    {
        // Null, empty or whitespace-only input gives 0 capabilities.
        if (string.IsNullOrWhiteSpace(jsonOrNumber)) return 0;
        try
        {
            // A JSON object such as {"capabilities":5} returns 5. Plain text such as "7" makes
            // JObject.Parse throw, and the catch below sends it on to the numeric fallback.
            var jo = JObject.Parse(jsonOrNumber);
            var cap = jo.Value<int?>("capabilities");
            if (cap.HasValue) return cap.Value;
        }
        catch { /* 可能宿主直接回数字文本 */ }
        // The fallback keeps only the integer part before the first dot. "7.0" gives 7. Text with
        // no dot, such as "12", is read whole. Text starting with a dot gives 0. So does JSON that
        // lacks "capabilities".
        var dot = jsonOrNumber.IndexOf('.');
        if (dot == 0) return 0;
        var head = dot < 0 ? jsonOrNumber : jsonOrNumber.Substring(0, dot);
        return int.TryParse(head.Trim(), out var n) ? n : 0;
    }

    /// <summary>
    /// Default false means automatic mode.
    /// </summary>
    private bool _isManualMode;

    /// <summary>
    /// 手动留边模式：true = 手动，false（默认）= 自动。
    /// </summary>
    public bool IsManualMode
    {
        get => _isManualMode;
        set
        {
            if (_isManualMode == value) return;
            _isManualMode = value;
            RaisePropertyChanged(nameof(IsManualMode));
            UpdateManualModeHint();
            // The returned task is discarded, so the setter returns before the host has switched
            // modes and does not observe how that call ends.
            _ = SetManualMode(value);
        }
    }

    /// <summary>仅同步 VM 内部字段与提示，不下发模式切换（用于响应宿主事件，避免回环）</summary>
    private void SetIsManualModeWithoutNotifyHost(bool value)
    {
        if (_isManualMode == value) return;
        _isManualMode = value;
        RaisePropertyChanged(nameof(IsManualMode));
        UpdateManualModeHint();
    }

    /// <summary>
    /// 退出手动模式。
    /// 仅当当前开着时才执行。
    /// </summary>
    internal void ExitManualMode()
    {
        if (_isManualMode)
        {
            // 用 setter 触发，让 VM 通知宿主 + 切模式
            IsManualMode = false;
        }
    }

    /// <summary>手动模式下且实时预览开启时退出手动模式。</summary>
    internal void ExitManualModeWhenPreviewing()
    {
        // Both conditions must hold. With preview off, manual mode stays on.
        if (_isManualMode && IsRealtimePreview)
        {
            IsManualMode = false;
        }
    }

    /// <summary>重置留边状态：重新显示提示</summary>
    internal void ResetBridgeState(string reason)
    {
        // Shows the hint whether or not manual mode is on.
        BridgeHintPresenter.ShowHint();
    }

    /// <summary>按宿主返回的结果 JSON 显示留边结果提示</summary>
    internal void ShowBridgeResultToast(string resultJson)
    {
        // A result arriving ends manual mode on the panel side without sending a mode switch back
        // to the host.
        SetIsManualModeWithoutNotifyHost(false);
        string message;
        ToastKind kind;
        ICdrService svc = CdrServiceLocator.Current;
        // With no service registered, IntPtr.Zero is passed as the owner window for the toast.
        IntPtr hostWindow = svc != null ? svc.GetHostWindowHandle() : IntPtr.Zero;
        string status = null;
        int count = 0;
        try
        {
            // Empty input is parsed as "{}", which leaves status null and count 0. Parse errors
            // are swallowed with the same result, so the toast falls to the final "unknown"
            // branch.
            var jo = JObject.Parse(string.IsNullOrWhiteSpace(resultJson) ? "{}" : resultJson);
            status = jo.Value<string>("status");
            count = jo.Value<int?>("count").GetValueOrDefault();
        }
        catch { }

        // For example, {"status":"ok","count":3} gives a success toast reading 3 places. "partial"
        // with no count gives a warning showing 0.
        if (status == "ok")
        {
            message = string.Format("留边完成，共 {0} 处", count);
            kind = ToastKind.Success;
        }
        else if (status == "partial")
        {
            message = string.Format("部分留边未完成，已完成 {0} 处", count);
            kind = ToastKind.Warning;
        }
        else if (status == "none")
        {
            message = "未找到可留边的位置";
            kind = ToastKind.Warning;
        }
        else
        {
            // Any other status, such as "failed", is shown as is along with the count, at info
            // level.
            message = string.Format("留边结果：{0}（{1}）", status ?? "unknown", count);
            kind = ToastKind.Info;
        }
        ToastNotifier.ShowToast(hostWindow, message, kind, 3000);
    }

    // ════════════════════════════════════════════════════════════════
    //  识别参数
    // ════════════════════════════════════════════════════════════════

    private double _width = 0.8;
    /// <summary>
    /// MvvmLight's Set returns true only when the value actually changed, and it has already raised
    /// PropertyChanged for Width by then.
    /// </summary>
    public double Width
    {
        get => _width;
        set { if (Set(ref _width, value)) RefreshEffectiveWidthState(); }
    }

    private double _kerf = 0.2;
    public double Kerf
    {
        get => _kerf;
        set { if (Set(ref _kerf, value)) RefreshEffectiveWidthState(); }
    }

    /// <summary>
    /// 最终生效的桥宽 = max(Width, 2 × Kerf)。
    /// </summary>
    public double EffectiveWidth => System.Math.Max(Width, 2 * Kerf);

    /// <summary>显式桥宽 &lt; 2×Kerf 时为 true。</summary>
    public bool IsWidthBelowFloor => Width < 2 * Kerf - 1e-9;
    public string WidthFloorNote => $"桥宽 &lt; 2×切割宽度 时，将退化为约束 = {EffectiveWidth:0.###}。";

    /// <summary>
    /// Width and Kerf both call this, because all three derived values depend on both fields.
    /// </summary>
    private void RefreshEffectiveWidthState()
    {
        RaisePropertyChanged(nameof(EffectiveWidth));
        RaisePropertyChanged(nameof(IsWidthBelowFloor));
        RaisePropertyChanged(nameof(WidthFloorNote));
    }

    private double _spanPerBridge = 6.0;
    public double SpanPerBridge
    {
        get => _spanPerBridge;
        set { if (Set(ref _spanPerBridge, value)) RaisePropertyChanged(nameof(SpanHint)); }
    }

    /// <summary>留位间距的辅助提示。</summary>
    public string SpanHint
    {
        get
        {
            // Written as !(x > 0) so that zero, negative values and NaN all count as disabled.
            if (!(SpanPerBridge > 0)) return "当前已禁用等分加桥（同 0）";
            return $"当前沿一条边按留位间距约 {SpanPerBridge:0.###} 插入（见下方状态栏坐标系）";
        }
    }

    private int _maxBridgesPerPart = 2;
    public int MaxBridgesPerPart
    {
        get => _maxBridgesPerPart;
        set { if (Set(ref _maxBridgesPerPart, value)) RaisePropertyChanged(nameof(MaxBridgesPerPart)); }
    }

    private bool _preferAxis = true;
    public bool PreferAxis
    {
        get => _preferAxis;
        set { if (Set(ref _preferAxis, value)) RaisePropertyChanged(nameof(PreferAxis)); }
    }

    // ════════════════════════════════════════════════════════════════
    //  自动留位桥 · 高级设置（默认折叠）
    // ════════════════════════════════════════════════════════════════

    private bool _isAdvancedExpanded;
    /// <summary>高级设置是否展开（默认折叠）</summary>
    public bool IsAdvancedExpanded
    {
        get => _isAdvancedExpanded;
        set { if (Set(ref _isAdvancedExpanded, value)) RaisePropertyChanged(nameof(IsAdvancedExpanded)); }
    }

    private double _cornerClear;
    /// <summary>角隅清理（mm）。</summary>
    public double CornerClear { get => _cornerClear; set { if (Set(ref _cornerClear, value)) RaisePropertyChanged(nameof(CornerClear)); } }

    private double _eps = 0.05;
    /// <summary>数值容差（mm）。</summary>
    public double Eps { get => _eps; set { if (Set(ref _eps, value)) RaisePropertyChanged(nameof(Eps)); } }

    private double _snapAngle = 3.0;
    /// <summary>轮廓工组容差（度）。</summary>
    public double SnapAngle { get => _snapAngle; set { if (Set(ref _snapAngle, value)) RaisePropertyChanged(nameof(SnapAngle)); } }

    private double _extend = 1.0;
    /// <summary>延伸（mm）。</summary>
    public double Extend { get => _extend; set { if (Set(ref _extend, value)) RaisePropertyChanged(nameof(Extend)); } }

    // ════════════════════════════════════════════════════════════════
    //  留洞边修改 · 焊接 / 删留边 / 旋转·缩放
    // ════════════════════════════════════════════════════════════════

    public RelayCommand WeldCommand { get; private set; }

    /// <summary>旋转步进（度）</summary>
    private double _rotateStepDeg = 3.0;
    public double RotateStepDeg
    {
        get => _rotateStepDeg;
        set { if (Set(ref _rotateStepDeg, value)) RaisePropertyChanged(nameof(RotateStepDeg)); }
    }

    /// <summary>桥长缩放步进（mm）</summary>
    private double _bridgeLenStepMm = 0.25;
    public double BridgeLenStepMm
    {
        get => _bridgeLenStepMm;
        set { if (Set(ref _bridgeLenStepMm, value)) RaisePropertyChanged(nameof(BridgeLenStepMm)); }
    }

    /// <summary>删除选中留边的命令入口</summary>
    public RelayCommand DeleteBridgesCommand { get; private set; }

    /// <summary>
    /// 旋转选中留边（逆时针 / 顺时针）。
    /// </summary>
    public RelayCommand RotateCcwCommand { get; private set; }
    public RelayCommand RotateCwCommand { get; private set; }

    /// <summary>
    /// 留边对齐校正：自动 / 横向 / 纵向。
    /// </summary>
    public RelayCommand AlignAutoCommand { get; private set; }
    public RelayCommand AlignHorizontalCommand { get; private set; }
    public RelayCommand AlignVerticalCommand { get; private set; }

    /// <summary>
    /// 延长 / 缩短留边长度。
    /// </summary>
    public RelayCommand LengthenCommand { get; private set; }
    public RelayCommand ShortenCommand { get; private set; }
}
