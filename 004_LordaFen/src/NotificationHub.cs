/*
 * Provides one process-wide hub that holds a multicast delegate of SessionEventArgs handlers.
 * Subscribers add and remove handlers from any thread with lock-free compare-and-swap loops.
 * RaiseMessage invokes whatever handlers are attached at that moment, passing the given
 * RechargeResultKind.
 */
using System;
using System.Threading;

/// <summary>
/// 消息通知中心
/// </summary>
internal sealed class NotificationHub
{
    private EventHandler<SessionEventArgs> _messageRaised;

    private NotificationHub() { }

    /// <summary>
    /// Lazy with its default thread-safe mode creates exactly one instance, even if GetInstance is
    /// first called from several threads at once.
    /// </summary>
    private static readonly Lazy<NotificationHub> _instance = new Lazy<NotificationHub>(() => new NotificationHub());
    public static NotificationHub GetInstance() => _instance.Value;

    /// <summary>
    /// 线程安全地添加事件订阅
    /// </summary>
    public void AddHandler(EventHandler<SessionEventArgs> handler)
    {
        var current = _messageRaised;
        EventHandler<SessionEventArgs> expected;
        do
        {
            expected = current;
            var newDel = (EventHandler<SessionEventArgs>)Delegate.Combine(expected, handler);
            // The swap succeeds only if the field still equals the snapshot. Otherwise
            // CompareExchange returns the newer value and the loop retries from it, so concurrent
            // adds are never lost.
            current = Interlocked.CompareExchange(ref _messageRaised, newDel, expected);
        } while (current != expected);
    }

    /// <summary>
    /// 线程安全地移除事件订阅
    /// </summary>
    public void RemoveHandler(EventHandler<SessionEventArgs> handler)
    {
        var current = _messageRaised;
        EventHandler<SessionEventArgs> expected;
        do
        {
            expected = current;
            // Removing a handler that was never added leaves the delegate unchanged, and the swap
            // still succeeds.
            var newDel = (EventHandler<SessionEventArgs>)Delegate.Remove(expected, handler);
            current = Interlocked.CompareExchange(ref _messageRaised, newDel, expected);
        } while (current != expected);
    }

    /// <summary>
    /// 触发消息事件
    /// </summary>
    public void RaiseMessage(RechargeResultKind kind)
    {
        // The field is read once, so a concurrent removal cannot null it between the check and the
        // call. Handlers run synchronously on the caller's thread, and an exception in one stops
        // the handlers after it.
        _messageRaised?.Invoke(this, new SessionEventArgs(kind));
    }
}
