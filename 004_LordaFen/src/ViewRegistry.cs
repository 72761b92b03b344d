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
        // it. Keys are FeatureManager's feature ids: the actions go to the features whose
        // description names the same job (cut-and-export, split objects, the online AI board, AI
        // cutout, and the two login-only features to the shell's pages), the rest in catalogue
        // order.
        RegisterControl("FrmColorPicker", CreatePanel01);
        RegisterControl("FrmGetColorChart", CreatePanel02);
        RegisterControl("FrmTexturePainter", CreatePanel03);
        RegisterControl("MovePosition", CreatePanel04);
        RegisterControl("SceneHelper", CreatePanel05);
        RegisterControl("FrmShadow", CreatePanel06);
        RegisterControl("FrmImportMockup", CreatePanel07);
        RegisterControl("FrmChToEn", CreatePanel08);
        RegisterControl("FrmPasteAsNewLayer", CreatePanel09);
        RegisterControl("FrmCoverEnhancer", CreatePanel10);
        RegisterControl("FrmPerspecPower", CreatePanel11);
        RegisterControl("FrmFontTemplate", CreatePanel12);
        RegisterControl("FrmCommonReplace", CreatePanel13);

        RegisterAction("FrmAssCutAndExport", ServiceCommands.RunExportAsync);
        RegisterAction("FrmFeature13", ServiceCommands.RunFirstCdrCheck);
        RegisterAction("FrmFeature14", ServiceCommands.RunSecondCdrCheck);
        RegisterAction("MoveLayer", ServiceCommands.ShowNestingStatus);
        RegisterAction("FrmPdfReaderChuck", ServiceCommands.ConvertDocumentAsync);
        RegisterAction("FrmPoliceThreeRules", ServiceCommands.RunVectorizeProAsync);
        RegisterAction("FrmAiImageCollection", ServiceCommands.OpenCanvasBoard2);
        RegisterAction("FrmRoadMapView", ServiceCommands.RunWatermarkRemoveAsync);
        RegisterAction("FrmPhotoWindow", ServiceCommands.RunEraseRegionAsync);
        RegisterAction("FrmSplitObjects", ServiceCommands.RunBreakPngAsync);
        RegisterAction("FrmMockupYou", ServiceCommands.RunFirstNavigationAction);
        RegisterAction("FrmPrompt", ServiceCommands.RunSecondNavigationAction);
        RegisterAction("FrmBaoZhong", ServiceCommands.ShowImageCompare);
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
