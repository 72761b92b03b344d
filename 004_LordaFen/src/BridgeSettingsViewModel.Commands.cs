using System;
using System.Threading.Tasks;
using DrareriaInterface.Cdr;
using LordaFen.Common;
using Newtonsoft.Json.Linq;

/// <summary>
/// The bridge (tab) commands: mark bridges on the selection with the panel's parameters, weld or
/// delete them, adjust the selected ones, and switch the host's manual mode.
/// </summary>
internal sealed partial class BridgeSettingsViewModel
{
    private async void Run()
    {
        ICdrService svc = CdrServiceLocator.RequireConnected();
        if (svc == null) return;
        string options = new JObject
        {
            ["width"] = EffectiveWidth,
            ["kerf"] = Kerf,
            ["span_per_bridge"] = SpanPerBridge,
            ["max_bridges_per_part"] = MaxBridgesPerPart,
            ["prefer_axis"] = PreferAxis,
            ["corner_clear"] = CornerClear,
            ["eps"] = Eps,
            ["snap_angle"] = SnapAngle,
            ["extend"] = Extend,
            ["realtime_preview"] = IsRealtimePreview,
        }.ToString();
        try
        {
            string result = await Task.Run(() => svc.MarkBridges(options));
            ShowBridgeResultToast(result);
        }
        catch (Exception ex)
        {
            ToastNotifier.ShowToast(svc.GetHostWindowHandle(), ex.Message, true, 3000);
        }
    }

    private async void WeldSelected()
    {
        ICdrService svc = CdrServiceLocator.RequireConnected();
        if (svc == null) return;
        try
        {
            int welded = await Task.Run(() => svc.WeldBridges());
            ToastNotifier.ShowToast(svc.GetHostWindowHandle(), string.Format("已焊接 {0} 处留边", welded), false, 2500);
        }
        catch (Exception ex)
        {
            ToastNotifier.ShowToast(svc.GetHostWindowHandle(), ex.Message, true, 3000);
        }
    }

    private void DeleteSelectedBridges()
    {
        ExecuteBridgeCommand("delete");
    }

    /// <summary>Rotates, aligns, lengthens, shortens or deletes the selected bridges.</summary>
    private async void ExecuteBridgeCommand(string operation)
    {
        ICdrService svc = CdrServiceLocator.RequireConnected();
        if (svc == null) return;
        string args = new JObject
        {
            ["op"] = operation,
            ["rotate_step_deg"] = RotateStepDeg,
            ["length_step_mm"] = BridgeLenStepMm,
        }.ToString();
        string reply = await Task.Run(() => svc.ExecuteRawCommand("bridge_adjust", args));
        string error = null;
        try
        {
            var jo = JObject.Parse(string.IsNullOrWhiteSpace(reply) ? "{}" : reply);
            if (!(jo.Value<bool?>("ok") ?? false))
            {
                error = jo.Value<string>("error") ?? "留边调整失败";
            }
        }
        catch
        {
            error = "留边调整失败";
        }
        if (error != null)
        {
            ToastNotifier.ShowToast(svc.GetHostWindowHandle(), error, true, 3000);
        }
    }

    /// <summary>
    /// Asks the host to enter or leave manual mode; when it refuses, the panel goes back to the
    /// mode the host is in.
    /// </summary>
    private async Task SetManualMode(bool enabled)
    {
        ICdrService svc = CdrServiceLocator.Connected;
        if (svc == null)
        {
            if (enabled) SetIsManualModeWithoutNotifyHost(false);
            return;
        }
        double width = EffectiveWidth;
        try
        {
            await Task.Run(() => svc.SetManualBridgeMode(enabled, width));
        }
        catch (Exception ex)
        {
            SetIsManualModeWithoutNotifyHost(!enabled);
            ToastNotifier.ShowToast(svc.GetHostWindowHandle(), ex.Message, true, 3000);
        }
    }

    /// <summary>Reads the host's bridge capabilities; bit 1 is the realtime preview.</summary>
    private async void InitRealtimePreviewCapability()
    {
        int caps = 0;
        try
        {
            ICdrService svc = CdrServiceLocator.Connected;
            if (svc == null)
            {
                return;
            }
            caps = ParseBridgeCaps(await Task.Run(() => svc.ExecuteRawCommand("bridge_caps")));
        }
        catch
        {
            return;
        }
        bool supported = (caps & 1) != 0;
        IsRealtimePreviewSupported = supported;
        if (!supported)
        {
            SetIsRealtimePreviewWithoutNotifyHost(false);
        }
    }

    /// <summary>
    /// The host reports the manual bridge script through pushes: Esc leaves manual mode, a step
    /// shows the hint again, and the end shows the result. The newest panel takes them.
    /// </summary>
    private void RegisterManualBridgePushes()
    {
        LordaFen.AttachBridge.RegisterPush(LordaFen.AttachBridge.PushManualBridgeEscape, _ => DisableManualModeIfSet());
        LordaFen.AttachBridge.RegisterPush(LordaFen.AttachBridge.PushManualBridgeStep, ResetBridgeState);
        LordaFen.AttachBridge.RegisterPush(LordaFen.AttachBridge.PushManualBridgeFinished, ShowBridgeResultToast);
    }
}
