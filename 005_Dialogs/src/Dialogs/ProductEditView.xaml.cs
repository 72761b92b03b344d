/*
 * A user control for a stop-editing confirmation, shown in the MaterialDesign DialogHost named
 * StopEditConfirmDialogHost. Each button handler closes that host. The stop-cancel and
 * stop-confirm buttons then raise private events, which outside code subscribes to through the Add
 * and Remove methods. The keep-draft button first asks the ProductEditViewModel to apply its
 * reference.
 */
using BrareRia.SelroNex.ViewModels;
using MaterialDesignThemes.Wpf;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dialogs
{
    internal sealed partial class ProductEditDialogPanel : UserControl
    {
        /// <summary>停止编辑确认对话框的"确定"回调。</summary>
        private event Action confirmed;
        /// <summary>停止编辑确认对话框的"取消"回调。</summary>
        private event Action cancelled;

        public ProductEditDialogPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The events are private, so these methods are the only way for outside code to subscribe
        /// or unsubscribe.
        /// </summary>
        internal void AddConfirmedHandler(Action handler)
        {
            confirmed += handler;
        }

        internal void RemoveConfirmedHandler(Action handler)
        {
            confirmed -= handler;
        }

        internal void AddCancelledHandler(Action handler)
        {
            cancelled += handler;
        }

        internal void RemoveCancelledHandler(Action handler)
        {
            cancelled -= handler;
        }

        private void OnStopEditConfirmClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only closes the host; no event is raised, unlike OnStopConfirmClick.
            DialogHost.Close("StopEditConfirmDialogHost");
        }

        private void OnStopKeepDraftClick(object sender, System.Windows.RoutedEventArgs e)
        {
            (DataContext as ProductEditViewModel)?.ApplyReferenceIfShown();
            // If DataContext is not a ProductEditViewModel, the view-model call is skipped and the
            // host still closes.
            DialogHost.Close("StopEditConfirmDialogHost");
        }

        private void OnStopCancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogHost.Close("StopEditConfirmDialogHost");
            // The host closes before the callback runs, and with no subscribers nothing else
            // happens.
            cancelled?.Invoke();
        }

        private void OnStopConfirmClick(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogHost.Close("StopEditConfirmDialogHost");
            confirmed?.Invoke();
        }
    }
}
