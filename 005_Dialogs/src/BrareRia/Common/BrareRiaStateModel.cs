/*
 * Groups the cross-session state of each feature area under one root object, one property per
 * area. Every property is initialized with its own new instance, so a freshly constructed root has
 * no null sections and nested values can be read or set right away. Each property keeps a public
 * setter, so a whole section can be replaced at once.
 */
using BrareRia.Common.Models;

/// <summary>
/// 应用跨会话状态持久化模型。
/// </summary>
namespace BrareRia.Common
{
    /// <summary>
    /// 软件运行状态模型。
    /// 与持久化的配置内容保持同名。
    /// </summary>
    internal sealed class BrareRiaStateModel
    {
        public WebView2StateModel WebView2 { get; set; } = new WebView2StateModel();

        public CpgDeployStateModel CpgDeploy { get; set; } = new CpgDeployStateModel();

        public ExitWarningStateModel ExitWarning { get; set; } = new ExitWarningStateModel();

        public OpenHighVersionStateModel OpenHighVersion { get; set; } = new OpenHighVersionStateModel();

        public ToolboxStateModel Toolbox { get; set; } = new ToolboxStateModel();

        public BatchExportStateModel BatchExport { get; set; } = new BatchExportStateModel();

        public FontManagerStateModel FontManager { get; set; } = new FontManagerStateModel();

        public AppearanceStateModel Appearance { get; set; } = new AppearanceStateModel();

        public PluginInstallPromptStateModel PluginInstallPrompt { get; set; } = new PluginInstallPromptStateModel();

        public CanvasBoardStateModel CanvasBoard { get; set; } = new CanvasBoardStateModel();

        public QuoteBookStateModel QuoteBook { get; set; } = new QuoteBookStateModel();
    }
}
