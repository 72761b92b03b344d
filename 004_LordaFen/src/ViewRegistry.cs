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
        // online AI board); the others have catalogue entries titled after their jobs.
        RegisterControl("FrmCdrVersionConvert", CreatePanel01);
        RegisterControl("FrmFontPicker", CreatePanel02);
        RegisterControl("FrmIconSearch", CreatePanel03);
        RegisterControl("FrmBridgeSettings", CreatePanel04);
        RegisterControl("FrmInnerHoleDirection", CreatePanel05);
        RegisterControl("FrmBrokenChars", CreatePanel06);
        RegisterControl("FrmDimensionMark", CreatePanel07);
        RegisterControl("FrmAiVector", CreatePanel08);
        RegisterControl("FrmHighVersionOpen", CreatePanel09);
        RegisterControl("FrmFileManageSite", CreatePanel10);
        RegisterControl("FrmImageUpscale", CreatePanel11);
        RegisterControl("FrmAssCutAndExport", CreatePanel12);
        RegisterControl("FrmPluginPage", CreatePanel13);

        RegisterAction("FrmSaveCopyToDesktop", ServiceCommands.RunExportAsync);
        RegisterAction("FrmUndo", ServiceCommands.RunFirstCdrCheck);
        RegisterAction("FrmRedo", ServiceCommands.RunSecondCdrCheck);
        RegisterAction("FrmBitmapNesting", ServiceCommands.ShowNestingStatus);
        RegisterAction("FrmConvertToX4", ServiceCommands.ConvertDocumentAsync);
        RegisterAction("FrmVectorize", ServiceCommands.RunVectorizeProAsync);
        RegisterAction("FrmAiImageCollection", ServiceCommands.OpenCanvasBoard2);
        RegisterAction("FrmWatermarkRemove", ServiceCommands.RunWatermarkRemoveAsync);
        RegisterAction("FrmEraseRegion", ServiceCommands.RunEraseRegionAsync);
        RegisterAction("FrmSplitObjects", ServiceCommands.RunBreakPngAsync);
        RegisterAction("FrmOpenCdrConvert", ServiceCommands.RunFirstNavigationAction);
        RegisterAction("FrmThumbnailRepair", ServiceCommands.RunSecondNavigationAction);
        RegisterAction("FrmImageCompare", ServiceCommands.ShowImageCompare);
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
