using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// The store window's assistant: the conversation, the question being typed and the answer
    /// streamed in by the runner (the offline ChatResponder unless another is given). A reference
    /// under an answer navigates to its page.
    /// </summary>
    internal sealed class SelroNexAssistantViewModel : BindableBase
    {
        private readonly Func<SearchQuery> _contextProvider;
        private readonly Action<string> _navigate;
        private readonly IInstallRunner _runner;
        /// <summary>
        /// Replaced by a new source on every send; CancelPending reaches only the most recent one.
        /// </summary>
        private CancellationTokenSource _pending;
        private Action _closeRequested;
        private Action _sendCompleted;
        private string _inputText = string.Empty;
        private bool _isBusy;

        public SelroNexAssistantViewModel(Func<SearchQuery> contextProvider, Action<string> navigate, IInstallRunner runner)
        {
            _contextProvider = contextProvider;
            _navigate = navigate;
            _runner = runner ?? new ChatResponder();
            Messages = new ObservableCollection<AssistantMessage>();
            // CanSend is re-queried from the InputText and IsBusy setters, so the button follows
            // both typing and the busy state.
            SendCommand = new DelegateCommand(async () => await SendAsync(), CanSend);
            CloseCommand = new DelegateCommand(() => _closeRequested?.Invoke());
            // A null reference still calls the navigate callback, with null as its argument.
            OpenReferenceCommand = new DelegateCommand<LabelHolder>(reference => _navigate?.Invoke(reference?.GetNote()));
        }

        public ObservableCollection<AssistantMessage> Messages { get; }

        public DelegateCommand SendCommand { get; }

        public DelegateCommand CloseCommand { get; }

        public DelegateCommand<LabelHolder> OpenReferenceCommand { get; }

        public string InputText
        {
            get => _inputText;
            set { if (SetProperty(ref _inputText, value)) SendCommand.RaiseCanExecuteChanged(); }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set { if (SetProperty(ref _isBusy, value)) SendCommand.RaiseCanExecuteChanged(); }
        }

        public void AddCloseRequestedHandler(Action handler) => _closeRequested += handler;

        public void AddSendCompletedHandler(Action handler) => _sendCompleted += handler;

        public void RemoveSendCompletedHandler(Action handler) => _sendCompleted -= handler;

        /// <summary>Greets once, when the conversation is still empty.</summary>
        public void ShowWelcomeMessage()
        {
            if (Messages.Count == 0)
            {
                Messages.Add(new AssistantMessage { Text = "你好，我是门店助手，可以问我订单、客户、价格表等功能在哪里、怎么用。" });
            }
        }

        /// <summary>Stops the answer being streamed; what arrived so far stays.</summary>
        public void CancelPending()
        {
            _pending?.Cancel();
            // The runner is cancelled directly as well as through the token, even when no send is
            // pending.
            _runner.Cancel();
        }

        private bool CanSend() => !IsBusy && !string.IsNullOrWhiteSpace(InputText);

        private async Task SendAsync()
        {
            string question = InputText.Trim();
            // Clearing the box makes CanSend false before the await, so a second click can't
            // resend the same text.
            InputText = string.Empty;
            Messages.Add(new AssistantMessage { IsUser = true, Text = question });
            var answer = new AssistantMessage();
            // The empty answer is listed at once, so streamed chunks grow it in place under the
            // question.
            Messages.Add(answer);
            _pending = new CancellationTokenSource();
            IsBusy = true;
            // Only cancellation is swallowed. Any other exception still runs the finally and then
            // leaves the command.
            try
            {
                await _runner.StartInstall(question, _contextProvider?.Invoke(), chunk => answer.Text += chunk,
                    references => { foreach (LabelHolder reference in references) answer.References.Add(reference); },
                    null, _pending.Token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Runs after success, cancellation or failure, so the send button comes back and
                // completion handlers always hear of the end.
                IsBusy = false;
                _sendCompleted?.Invoke();
            }
        }
    }

    /// <summary>One message of the assistant's conversation; an answer grows as it streams in.</summary>
    internal sealed class AssistantMessage : BindableBase
    {
        private string _text = string.Empty;

        /// <summary>
        /// IsUser raises no change notice. It is set only when the message is created.
        /// </summary>
        public bool IsUser { get; set; }

        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        public ObservableCollection<LabelHolder> References { get; } = new ObservableCollection<LabelHolder>();
    }
}
