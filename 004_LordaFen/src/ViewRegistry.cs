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
        RegisterControl("Panel01", CreatePanel01);
        RegisterControl("Panel02", CreatePanel02);
        RegisterControl("Panel03", CreatePanel03);
        RegisterControl("Panel04", CreatePanel04);
        RegisterControl("Panel05", CreatePanel05);
        RegisterControl("Panel06", CreatePanel06);
        RegisterControl("Panel07", CreatePanel07);
        RegisterControl("Panel08", CreatePanel08);
        RegisterControl("Panel09", CreatePanel09);
        RegisterControl("Panel10", CreatePanel10);
        RegisterControl("Panel11", CreatePanel11);
        RegisterControl("FrmAssCutAndExport", CreatePanel12);
        RegisterControl("Panel13", CreatePanel13);

        RegisterAction("Export", ServiceCommands.RunExportAsync);
        RegisterAction("FirstCdrCheck", ServiceCommands.RunFirstCdrCheck);
        RegisterAction("SecondCdrCheck", ServiceCommands.RunSecondCdrCheck);
        RegisterAction("NestingStatus", ServiceCommands.ShowNestingStatus);
        RegisterAction("ConvertDocument", ServiceCommands.ConvertDocumentAsync);
        RegisterAction("VectorizePro", ServiceCommands.RunVectorizeProAsync);
        RegisterAction("FrmAiImageCollection", ServiceCommands.OpenCanvasBoard2);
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
