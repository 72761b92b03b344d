/*
 * A modal dialog for changing an order's status. The caller calls ApplyStatus to show the current
 * status as coloured text and to disable the matching option, then shows the dialog. On confirm,
 * the Tag of the checked radio option and the trimmed note are stored, and DialogResult becomes
 * true. GetSelectedStatus and GetSelectedNote are then read once the dialog has closed with true.
 */
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dialogs
{
    /// <summary>
    /// 修改订单状态对话框。
    /// </summary>
    internal sealed partial class OrderStatusDialog : SelroNexDialogBase
    {
        /// <summary>
        /// Holds the Tag of the checked option; it is set only on confirm, so it stays null after a
        /// cancel.
        /// </summary>
        private string selectedStatus;
        /// <summary>
        /// Holds the trimmed note text, or null when noteBox.Text is null.
        /// </summary>
        private string selectedNote;

        public OrderStatusDialog()
        {
            InitializeComponent();
        }

        public string GetSelectedStatus()
        {
            return selectedStatus;
        }

        private void SetSelectedStatus(string status)
        {
            selectedStatus = status;
        }

        public string GetSelectedNote()
        {
            return selectedNote;
        }

        private void SetSelectedNote(string note)
        {
            selectedNote = note;
        }

        /// <summary>
        /// 设置当前状态并高亮标记。
        /// </summary>
        public void ApplyStatus(string status)
        {
            statusText.Text = OrderStatus.ToDisplay(status);
            // GetStatusColor returns grey for any status it does not list, including null.
            statusBorder.Background = new SolidColorBrush(GetStatusColor(status));

            // 禁用与当前状态相同的选项
            foreach (var rb in new[] { firstOption, secondOption })
            {
                // Tags are compared as strings, so an option is disabled only when its Tag equals
                // the current status exactly, which stops the user choosing the status the order
                // already has.
                if ((string)rb.Tag == status)
                    rb.IsEnabled = false;
            }
        }

        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            var selected = FindCheckedStatus();
            // With no option checked, the message is shown and the dialog stays open without
            // storing anything.
            if (selected == null)
            {
                MessageBox.Show("请选择订单状态。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Both values are stored before DialogResult is set, so the caller sees them as soon
            // as the dialog closes.
            SetSelectedStatus(selected);
            SetSelectedNote(noteBox.Text?.Trim());
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private string FindCheckedStatus()
        {
            // The options are checked in a fixed order, and the Tag of the first checked one is
            // returned.
            foreach (var rb in new[] { firstOption, secondOption })
            {
                if (rb.IsChecked == true)
                    return (string)rb.Tag;
            }
            return null;
        }

        private static Color GetStatusColor(string status)
        {
            switch (status)
            {
                case OrderStatus.PAID:        return (Color)ColorConverter.ConvertFromString("#FF00BCD4");
                case OrderStatus.SHIPPED:     return (Color)ColorConverter.ConvertFromString("#FF9C27B0");
                case OrderStatus.COMPLETED:   return (Color)ColorConverter.ConvertFromString("#FF4CAF50");
                default:                      return (Color)ColorConverter.ConvertFromString("#FFB8C4D0");
            }
        }
    }
}
