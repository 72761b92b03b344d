/*
 * Shows a view whose only action opens a fixed web address in the default browser, reporting any
 * launch failure in a message box.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;

namespace LordaFen.Views
{
    /// <summary>
    /// 产品自定义文件管理 — 简化占位视图（仅链接按钮）。
    /// </summary>
    public partial class FileManagerView2 : UserControl
    {
        public FileManagerView2()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shell execution hands the address to the system's default handler.
        /// </summary>
        private void OnLinkButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var psi = new ProcessStartInfo("http://www.ralvatec.cn/")
                {
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }
}
