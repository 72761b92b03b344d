/*
 * Hosts the chat panel. It creates its own ChatViewModel as the DataContext and keeps the message
 * scroller at the bottom. The scroll runs both when the message collection changes and when the
 * view model calls the handler registered through AddHandler.
 */
using LordaFen.ViewModels;
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace LordaFen.Views
{
	public partial class AiChatView : UserControl
	{
		private readonly ChatViewModel _vm;

		 public AiChatView()
		{
			InitializeComponent();
			_vm = new ChatViewModel();
			DataContext = _vm;
			_vm.Messages.CollectionChanged += OnMessagesCollectionChanged;
			// Gives the view model a second route to the same deferred scroll, for updates that do
			// not change the message collection.
			_vm.AddHandler(OnScrollToEndRequested);
		}

		 private void OnMessagesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			ScrollToEnd();
		}

		 private void OnScrollToEndRequested()
		{
			ScrollToEnd();
		}

		 private void ScrollToEnd()
		{
			// 延迟到布局完成后滚动，确保视口能正确到底部
			Dispatcher.BeginInvoke(new Action(ScrollToEndCore), DispatcherPriority.Background);
		}

		 private void OnInputKeyDown(object sender, KeyEventArgs e)
		{
			// Enter alone sends the message. With Shift held the key is left unhandled, so the
			// input box receives it as usual.
			if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
			{
				// The key is marked handled even when the command cannot execute, so a bare Enter
				// never reaches the input box.
				e.Handled = true;
				if (_vm.SendCommand.CanExecute(null))
					_vm.SendCommand.Execute(null);
			}
		}

		 private void ScrollToEndCore()
		{
			MessageScroller.ScrollToEnd();
		}
	}
}
