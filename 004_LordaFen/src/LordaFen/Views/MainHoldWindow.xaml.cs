/*
 * A helper window kept out of the taskbar and owned by the host application's main window when
 * AttachBridge exposes a CdrApplication. It can be dragged by its drag area, and its close button
 * hides it instead of closing it. The update button downloads an installer into the file named by
 * Global.RealInstallName through a ProcbarWin progress window, and any exception is shown in a
 * message box.
 */
using LordaFen.Common;
using SilverUtil;
using SilverUtil.UI;
using SilverUtil.UI.Models;
using SilverUtil.UI.Views;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace LordaFen.Views
{
    /// <summary>
    /// MainHoldWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainHoldWindow : Window
    {
        public MainHoldWindow()
        {
            InitializeComponent();
            Topmost = false;
            ShowInTaskbar = false;
            if (AttachBridge.CdrApplication != null)
                new WindowInteropHelper(this).Owner = (IntPtr)AttachBridge.CdrApplication.AppWindow.Handle;

            DataContext = new EllipseViewModel();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Hiding keeps the window and its view model alive so it can be shown again.
            Hide();
        }

        private void DragArea_MouseMove(object sender, MouseEventArgs e)
        {
            // DragMove is only called while the left button is pressed, because it throws
            // otherwise.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();//可拖拽窗体
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 构造下载对象
                var downloadInfo = new DownloadInfo()
                {
                    //配置下载仓库地址
                    Url = "https://downloads.example/download/CorelVirtualBridgeInstall.zip",
                    //设置保存文件流
                    FileStream = new FileStream(Global.RealInstallName, FileMode.Create),
                };

                // 构建下载窗口
                var procbarWin = new ProcbarWin(downloadInfo);

                // FileMode.Create above truncates any existing file at that path before the
                // download writes to it.
                procbarWin.ShowAndDownload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "下载检查更新失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
