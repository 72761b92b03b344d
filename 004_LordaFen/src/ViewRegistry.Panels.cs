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
    private static UserControl CreatePanel01() => new FileManagerView();

    private static UserControl CreatePanel02() => new FontPickerView();

    private static UserControl CreatePanel03() => new IconSearchView();

    private static UserControl CreatePanel04() => new BridgeSettingsView();

    private static UserControl CreatePanel05() => new LayerDirectionView();

    private static UserControl CreatePanel06() => new CdrCleanupView();

    private static UserControl CreatePanel07() => new AnnotationView();

    private static UserControl CreatePanel08() => new AiGenerateVectorView { DataContext = new AiGenerateVectorViewModel(null) };

    private static UserControl CreatePanel09() => new HighVersionView();

    private static UserControl CreatePanel10() => new FileManagerView2();

    private static UserControl CreatePanel11() => new ImageUpscaleToolsView();

    private static UserControl CreatePanel12() => new ExportView();

    private static UserControl CreatePanel13() => new MainHoldView();
}
