using System;
using System.Collections.Generic;
using System.Windows.Controls;

internal sealed partial class ViewRegistry
{
    /// <summary>
    /// Keys use the default ordinal, case-sensitive comparison. Lookups must match the registered
    /// spelling exactly.
    /// </summary>
    private readonly Dictionary<string, Func<UserControl>> _controlFactories = new Dictionary<string, Func<UserControl>>();
    private readonly Dictionary<string, Action> _actions = new Dictionary<string, Action>();

    public ViewRegistry()
    {
        // Each entry stores a factory, not a control instance. The caller decides when to invoke
        // it. Keys are FeatureManager's feature ids: a catalogue feature whose title or description
        // names the job of a panel or action keys it (high-definition export, split objects, the
        // online AI board); the others have catalogue entries, under these keys, titled after their jobs.
        RegisterControl("Panel01", CreateFileManagerView);
        RegisterControl("Panel02", CreateFontPickerView);
        RegisterControl("Panel03", CreateIconSearchView);
        RegisterControl("Panel04", CreateBridgeSettingsView);
        RegisterControl("Panel05", CreateLayerDirectionView);
        RegisterControl("Panel06", CreateCdrCleanupView);
        RegisterControl("Panel07", CreateAnnotationView);
        RegisterControl("Panel08", CreateAiGenerateVectorView);
        RegisterControl("Panel09", CreateHighVersionView);
        RegisterControl("Panel10", CreateFileManagerView2);
        RegisterControl("Panel11", CreateImageUpscaleToolsView);
        RegisterControl("FrmAssCutAndExport", CreateExportView);
        RegisterControl("Panel13", CreateMainHoldView);

        RegisterAction("Export", ServiceCommands.RunExportAsync);
        RegisterAction("FirstCdrCheck", ServiceCommands.RunFirstCdrCheck);
        RegisterAction("SecondCdrCheck", ServiceCommands.RunSecondCdrCheck);
        RegisterAction("NestingStatus", ServiceCommands.ShowNestingStatus);
        RegisterAction("ConvertDocument", ServiceCommands.ConvertDocumentAsync);
        RegisterAction("VectorizePro", ServiceCommands.RunVectorizeProAsync);
        RegisterAction("FrmAiImageCollection", ServiceCommands.OpenCanvasBoard);
        RegisterAction("WatermarkRemove", ServiceCommands.RunWatermarkRemoveAsync);
        RegisterAction("EraseRegion", ServiceCommands.RunEraseRegionAsync);
        RegisterAction("FrmSplitObjects", ServiceCommands.RunBreakPngAsync);
        RegisterAction("FirstNavigation", ServiceCommands.RunFirstNavigationAction);
        RegisterAction("SecondNavigation", ServiceCommands.RunSecondNavigationAction);
        RegisterAction("ImageCompare", ServiceCommands.ShowImageCompare);
    }

    public void RegisterControl(string key, Func<UserControl> factory)
    {
        // The indexer replaces an existing entry, so registering a key twice keeps the last
        // factory instead of throwing.
        _controlFactories[key] = factory;
    }

    public void RegisterAction(string key, Action action)
    {
        // Like controls, a repeated action key silently overwrites the earlier action.
        _actions[key] = action;
    }

    /// <summary>
    /// Unknown keys return null rather than throwing, so callers must check before invoking.
    /// </summary>
    public Func<UserControl> GetControlFactory(string key)
    {
        Func<UserControl> factory;
        _controlFactories.TryGetValue(key, out factory);
        return factory;
    }

    public Action GetAction(string key)
    {
        Action action;
        _actions.TryGetValue(key, out action);
        return action;
    }
}
