using DrareriaShared.UI.Controls;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Markup;

#nullable enable

namespace Dialogs
{
    internal sealed partial class CountdownDialog : SelroNexDialogBase
    {
        private readonly DispatcherTimer countdownTimer;

        private bool canClose;

        private int remainingSeconds = 10;

        public CountdownDialog()
        {
            InitializeComponent();
            countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.0)
            };
            countdownTimer.Tick += CountdownTimer_Tick;
            countdownTimer.Start();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!canClose)
            {
                e.Cancel = true;
                return;
            }
            countdownTimer.Stop();
            base.OnClosing(e);
        }

        private void ConfirmButton_Click(object? sender, RoutedEventArgs e)
        {
            canClose = true;
            Close();
        }

        public static void ShowForOwner(Window? owner)
        {
            ShowDialogWithOverlay(new CountdownDialog
            {
                Owner = owner
            });
        }

        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            remainingSeconds--;
            if (remainingSeconds <= 0)
            {
                countdownTimer.Stop();
                canClose = true;
                confirmButton.IsEnabled = true;
                confirmButton.Content = ResourceStrings.Get(-1226119252);
            }
            else
            {
                confirmButton.Content = string.Format(ResourceStrings.Get(-1226119203), remainingSeconds);
            }
        }
    }
}
