/*
 * A window that hides instead of closing and remembers its last position. RestoreAndShow and
 * SaveAndHide toggle its visibility and taskbar presence. One button launches the plugin
 * installer, and another starts watching external processes, showing a message when all of them
 * have exited.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using SilverUtil.SilverPathUtil.ExecuteExe;
using SilverUtil.ProcessUtil;

namespace Dialogs
{
    public sealed partial class PluginHostWindow : Window
    {
        private double lastLeft;
        private double lastTop;
        /// <summary>
        /// Becomes true after the first move while visible; until then, showing the window keeps
        /// its default placement.
        /// </summary>
        private bool position;
        private CdrProcessManager cdrProcessManager;
        private bool listenCdrProcess;

        public PluginHostWindow()
        {
            InitializeComponent();
            ShowInTaskbar = false;
            Loaded += MainWin_Loaded;
            LocationChanged += MainWindow_LocationChanged;
        }

        public void RestoreAndShow()
        {
            ShowInTaskbar = true;
            Show();

            // The position is applied after Show, and only if one has been recorded.
            if (position)
            {
                Left = lastLeft;
                Top = lastTop;
            }
        }

        public void SaveAndHide()
        {
            if (position)
            {
                lastLeft = Left;
                lastTop = Top;
            }
            ShowInTaskbar = false;
            Hide();
        }

        private void OpenDrareriaTools_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var parameter = new SilverExecuteExe(
                    SilverUtil.SilverPathUtil.ExecuteExe.ExecuteExeModels.EETypes.PluginInstaller,
                    null,
                    null);
                parameter.Execute(null, true);
            }
            catch (Exception)
            {

            }
        }

        private void StartListen_Click(object sender, RoutedEventArgs e)
        {
            // The manager and its exit handler are created once, so repeated clicks never
            // subscribe twice.
            if (cdrProcessManager == null)
            {
                cdrProcessManager = new CdrProcessManager();
                cdrProcessManager.OnAllCdrProcessedExit += CdrProcessManager_OnAllCdrProcessedExit;
            }
            // Prevents a second start while listening; the exit handler clears the flag so a later
            // click can start again.
            if (listenCdrProcess)
            {
                return;
            }
            listenCdrProcess = true;
            cdrProcessManager.StartListenCdrProcess();
        }

        private void MainWin_Loaded(object sender, RoutedEventArgs e)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps this window instance alive, so RestoreAndShow can reuse
            // it.
            e.Cancel = true;
            SaveAndHide();
        }

        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            // Moves while the window is hidden are ignored, so the saved position is the last
            // visible one.
            if (IsVisible)
            {
                lastLeft = Left;
                lastTop = Top;

                position = true;
            }
        }

        private void CdrProcessManager_OnAllCdrProcessedExit(object sender, EventArgs e)
        {
            MessageBox.Show("DrareriaDraw is Closed");
            // Clearing the flag lets StartListen_Click begin listening again.
            listenCdrProcess = false;
        }
    }
}
