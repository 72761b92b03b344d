/*
 * Drives a chat panel: SendCommand takes the trimmed Input and posts it as a user message. It then
 * streams the agent's reply into a single assistant message, while tool-status lines are appended
 * as separate messages. Input and IsBusy both re-raise the command's CanExecute, so the send
 * control follows them. An agent failure is written into that same assistant message instead of
 * escaping.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LordaFen.Common;
using LordaFen.Common.Models;
using LordaFen.Services.CdrAgent;

internal sealed class ChatViewModel : ViewModelBase
{
    private readonly IChatAgent _agent;
    private CancellationTokenSource _cts;
    private ObservableCollection<ChatMessage> _messages;
    private Action _handlers;
    private string _input;
    private bool _isBusy;
    private RelayCommand _sendCommand;

    public ChatViewModel() : this(CreateDefaultAgent()) { }

    public ChatViewModel(IChatAgent chatAgent)
    {
        // A null agent falls back to the same default that the parameterless constructor uses.
        _agent = chatAgent ?? CreateDefaultAgent();
        Messages = new ObservableCollection<ChatMessage>();
        SendCommand = new RelayCommand(SendAsync, CanSend);
    }

    /// <summary>
    /// The HTTP-backed agent is built only when the host exposes an HTTP service. Any exception
    /// while reading that service or building the agent falls through to the mock agent.
    /// </summary>
    private static IChatAgent CreateDefaultAgent()
    {
        try
        {
            var http = LordaFen.AttachBridge.Services?.Http;
            if (http != null)
                return new CdrChatAgent(http, CdrToolRegistry.GetToolDefinitions());
        }
        catch { }
        return new MockChatAgent();
    }

    public ObservableCollection<ChatMessage> Messages
    {
        get => _messages;
        private set { _messages = value; }
    }

    /// <summary>
    /// Lock-free add: the combine is retried until no other thread has replaced _handlers between
    /// the read and the compare-exchange.
    /// </summary>
    public void AddHandler(Action a)
    {
        Action prev;
        Action next;
        do
        {
            prev = _handlers;
            next = (Action)Delegate.Combine(prev, a);
        } while (System.Threading.Interlocked.CompareExchange(ref _handlers, next, prev) != prev);
    }

    /// <summary>
    /// Same retry loop as AddHandler. Removing a delegate that was never added leaves the chain
    /// unchanged.
    /// </summary>
    public void RemoveHandler(Action a)
    {
        Action prev;
        Action next;
        do
        {
            prev = _handlers;
            next = (Action)Delegate.Remove(prev, a);
        } while (System.Threading.Interlocked.CompareExchange(ref _handlers, next, prev) != prev);
    }

    public string Input
    {
        get => _input;
        set
        {
            if (Set(ref _input, value))
                SendCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (Set(ref _isBusy, value))
                SendCommand.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand SendCommand
    {
        get => _sendCommand;
        private set => _sendCommand = value;
    }

    /// <summary>
    /// The method is async void because it is the command's execute action. Agent exceptions are
    /// caught below, so none reach the caller.
    /// </summary>
    private async void SendAsync()
    {
        var input = Input?.Trim();
        // These checks repeat CanSend because the command can run without a fresh CanExecute
        // query.
        if (string.IsNullOrEmpty(input) || IsBusy)
            return;

        Input = string.Empty;
        Messages.Add(new ChatMessage(ChatMessageKind.User, input));
        IsBusy = true;

        // Signals cancellation to any earlier run that still holds the old token before a new
        // source replaces it.
        if (_cts != null) _cts.Cancel();
        _cts = new CancellationTokenSource();

        ChatMessage assistantMessage = null;
        // The assistant message is created only on the first delta. A run that produces no text
        // therefore adds no empty assistant message unless it fails.
        Action<string> appendText = delta =>
        {
            if (assistantMessage == null)
            {
                assistantMessage = new ChatMessage(ChatMessageKind.Assistant, string.Empty);
                Messages.Add(assistantMessage);
            }
            assistantMessage.Content += delta;
        };

        Action<string> status = msg =>
        {
            Messages.Add(new ChatMessage(ChatMessageKind.ToolStatus, msg));
        };

        try
        {
            await _agent.RunAsync(input, appendText, status, _cts.Token);
        }
        catch (Exception ex)
        {
            // A failure before any text arrives still gets an assistant message to carry the error
            // marker and exception message.
            if (assistantMessage == null)
            {
                assistantMessage = new ChatMessage(ChatMessageKind.Assistant, string.Empty);
                Messages.Add(assistantMessage);
            }
            assistantMessage.Content += "\n\n[错误] " + ex.Message;
        }
        finally
        {
            // IsStreaming is cleared only on a message that was actually created. IsBusy resets in
            // every case, which re-enables sending.
            if (assistantMessage != null)
                assistantMessage.IsStreaming = false;
            IsBusy = false;
        }
    }

    private bool CanSend() => !IsBusy && !string.IsNullOrWhiteSpace(Input);
}
