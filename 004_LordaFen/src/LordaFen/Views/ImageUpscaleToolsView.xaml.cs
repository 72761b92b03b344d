/*
 * Code-behind for the upscale tools view. Its one handler passes a fixed model page address to
 * WebPageOpener when the link is clicked.
 */
using System.Windows;
using LordaFen.Bridge;
using LordaFen.Services;

namespace LordaFen.Views
{
    /// <summary>
    /// AI人工智能 图像超分辨率放大工具界面
    /// </summary>
    public partial class ImageUpscaleToolsView
    {
        public ImageUpscaleToolsView()
        {
            InitializeComponent();
        }

        private void MdsrLinkClick(object sender, RoutedEventArgs e)
        {
            WebPageOpener.Open(new WebPageOpenRequest { Url = "https://civitai.com/models/25485?modelVersionId=126961" });
        }
    }
}
