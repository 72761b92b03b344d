using System.Windows.Controls;
using LordaFen.ViewModels;
using LordaFen.Views;

/// <summary>
/// The tool panels of the home tab: CDR version
/// conversion, fonts, icons, bridges, inner holes, broken characters, dimensions, AI vector,
/// newer-version files, file management, upscale, batch export with naming, and the plug-in page.
/// </summary>
internal sealed partial class ViewRegistry
{
    private static UserControl CreateFileManagerView() => new FileManagerView();

    private static UserControl CreateFontPickerView() => new FontPickerView();

    private static UserControl CreateIconSearchView() => new IconSearchView();

    private static UserControl CreateBridgeSettingsView() => new BridgeSettingsView();

    private static UserControl CreateLayerDirectionView() => new LayerDirectionView();

    private static UserControl CreateCdrCleanupView() => new CdrCleanupView();

    private static UserControl CreateAnnotationView() => new AnnotationView();

    private static UserControl CreateAiGenerateVectorView() => new AiGenerateVectorView { DataContext = new AiGenerateVectorViewModel(null) };

    private static UserControl CreateHighVersionView() => new HighVersionView();

    private static UserControl CreateFileManagerView2() => new FileManagerView2();

    private static UserControl CreateImageUpscaleToolsView() => new ImageUpscaleToolsView();

    private static UserControl CreateExportView() => new ExportView();

    private static UserControl CreateMainHoldView() => new MainHoldView();
}
