/*
 * Binds the prompt-template tool panel to a fresh TemplateBrowserViewModel and turns clicks in the
 * slot list and overlays into calls on it. Each slot handler reads the CaptureSlotViewModel from
 * the clicked element's DataContext, which the item template supplies. It returns quietly when
 * that is missing or when the panel's DataContext is not the expected view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LordaFen.Views
{
    /// <summary>
    /// PromptTemplateToolsView.xaml 的交互逻辑
    /// </summary>
    public partial class PromptTemplateToolsView : UserControl
    {
        public PromptTemplateToolsView()
        {
            InitializeComponent();
            // Each view instance gets its own view model, so slot and overlay state is not shared
            // between two copies of this panel.
            this.DataContext = new TemplateBrowserViewModel();
        }

        /// <summary>
        /// 槽位按钮点击：交给 VM 处理该槽位的文件变更。
        /// </summary>
        private void OnCopySampleClick(object sender, RoutedEventArgs e)
        {
            CaptureSlotViewModel slot = (sender as Button)?.DataContext as CaptureSlotViewModel;
            if (slot == null)
            {
                return;
            }

            (this.DataContext as TemplateBrowserViewModel)?.HandleSlotFileChanged(slot);
        }

        /// <summary>
        /// 弹出提示词模板的功能说明。
        /// </summary>
        private void OnOpenExampleClick(object sender, RoutedEventArgs e)
        {
            IntroNoticeService.ShowNoticeAlways(AiFeatureKind.PromptTemplate);
        }

        /// <summary>
        /// 点击槽位内的 TextBlock：请求移除该槽位
        /// </summary>
        private void OnCellTextBlockMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CaptureSlotViewModel slot = (sender as TextBlock)?.DataContext as CaptureSlotViewModel;
            if (slot == null)
            {
                return;
            }

            (this.DataContext as TemplateBrowserViewModel)?.OnSlotRemoveRequested(slot);
        }

        /// <summary>
        /// 关闭示例浮层
        /// </summary>
        private void OnExampleOverlayMouseDown(object sender, RoutedEventArgs e)
        {
            if (!(this.DataContext is TemplateBrowserViewModel vm))
            {
                return;
            }
            // The event is not marked handled, so it keeps routing to ancestor elements after the
            // overlay closes.
            vm.IsExampleOverlayOpen = false;
        }
    }
}
