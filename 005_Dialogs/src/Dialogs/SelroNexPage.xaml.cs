/*
 * Keeps a chat view scrolled to its newest message and sends on Enter. Whenever the DataContext
 * changes, the handlers move from the old view model to the new one, so a finished send or any
 * change to Messages queues a scroll to the end. Enter runs SendCommand when it can execute, while
 * Shift+Enter is left to the input box.
 */
using BrareRia.SelroNex.ViewModels;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dialogs
{
    public sealed partial class AssistantChatView : UserControl
    {
        private SelroNexAssistantViewModel _vm;

        public AssistantChatView()
        {
            InitializeComponent();
            DataContextChanged += HandleDataContextChanged;
        }

        private void HandleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooks the previous view model first so it stops calling into this view.
            if (_vm != null)
            {
                _vm.RemoveSendCompletedHandler(HandleSendCompleted);
                _vm.Messages.CollectionChanged -= HandleMessagesChanged;
            }

            // A DataContext of any other type leaves _vm null and the view inert.
            _vm = e.NewValue as SelroNexAssistantViewModel;

            if (_vm != null)
            {
                _vm.AddSendCompletedHandler(HandleSendCompleted);
                _vm.Messages.CollectionChanged += HandleMessagesChanged;
            }
        }

        private void HandleSendCompleted()
        {
            ScrollToLatest();
        }

        private void HandleMessagesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ScrollToLatest();
        }

        private void ScrollToLatest()
        {
            // Background priority runs the scroll after layout of new items, so the end includes
            // them.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                MessageScroller.ScrollToEnd();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void InputBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
            {
                return;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                return;
            }

            // Marked handled even when the command cannot run, so a plain Enter never reaches the
            // box.
            e.Handled = true;
            if (_vm != null && _vm.SendCommand.CanExecute())
            {
                _vm.SendCommand.Execute();
            }
        }
    }
}
