/*
 * Shows a tool panel's content in a floating, draggable window owned by the host application
 * window when a host handle is available. Closing through the close button or any other path is
 * cancelled and passed to `ToolWindowManager.DockSection` with the panel key. Only `ForceClose`
 * lets the window actually close.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using LordaFen.Common;
using DrareriaInterface;
using SilverUtil.Logging;

namespace LordaFen.Views
{
    /// <summary>
    /// 独立悬浮窗，可拖动悬浮，关闭时通知管理器恢复侧边栏。
    /// </summary>
    public partial class FloatingToolWindow : Window
    {
        private readonly ToolPanel _definition;
        private readonly ToolWindowManager _host;
        /// <summary>
        /// Set only by `ForceClose`; while false, `OnWindowClosing` cancels every close.
        /// </summary>
        private bool _forceClose;

        internal FloatingToolWindow(ToolPanel definition, ToolWindowManager host)
        {
            InitializeComponent();

            _definition = definition;
            _host = host;

            // Reads the definition at once, so a null definition throws here.
            titleText.Text = definition.Title;

            // 设置 CorelDRAW 为父窗口，保证悬浮窗始终显示在 CorelDRAW 之上
            try
            {
                // Failing to set the owner is logged as a warning, and the window still opens
                // without an owner.
                var host_ = CdrServiceLocator.Current;
                var hostHandle = host_ != null ? host_.GetHostWindowHandle() : IntPtr.Zero;
                if (hostHandle != IntPtr.Zero)
                {
                    new WindowInteropHelper(this).Owner = hostHandle;
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("FloatingToolWindow", "设置父窗口失败: " + ex.Message, string.Empty, 0);
            }

            Closing += OnWindowClosing;
        }

        /// <summary>
        /// 将业务视图放入悬浮窗内容区域。
        /// </summary>
        public void SetContent(object content)
        {
            contentHost.Content = content;
        }

        /// <summary>
        /// 清除内容（释放引用）。
        /// </summary>
        public void ClearContent()
        {
            contentHost.Content = null;
        }

        internal void DetachDragHandle()
        {
            BorderFader.FadeIn(dragHandle);
        }

        /// <summary>
        /// 由外部直接强制关闭，不通知管理器。
        /// </summary>
        public void ForceClose()
        {
            // The flag must be set before `Close` so the `Closing` handler lets this close
            // through.
            _forceClose = true;
            LocalLogger.Write("FloatingToolWindow", "ForceClose key=" + _definition.Key + " active=", LogLevel.Debug, string.Empty, 0);
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // 点击关闭按钮时通知管理器恢复侧边栏
            _host.DockSection(_definition.Key);
        }

        /// <summary>
        /// Every non-forced close is cancelled and handed to the manager with the panel key, so the
        /// window stays open unless `ForceClose` runs.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (_forceClose)
            {
                return;
            }

            // 窗口关闭时也通知管理器恢复侧边栏
            e.Cancel = true;
            _host.DockSection(_definition.Key);
        }
    }
}
