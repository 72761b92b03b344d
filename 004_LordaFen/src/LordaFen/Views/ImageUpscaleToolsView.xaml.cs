using System.Windows;
using LordaFen.Common;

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
            // The model page link goes through the messenger rather than being opened here.
            ToolboxMessenger.Current.Send(new NamespaceHolder("https://civitai.com/models/25485?modelVersionId=126961"));
        }
    }
}
