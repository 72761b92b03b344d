/*
 * Keeps a private event that callers join or leave, and Reset raises it with empty arguments to
 * current subscribers.
 */
using System;

internal sealed class ChangeNotifier : IEventSource
{
    private event EventHandler Changed;

    public void Subscribe(EventHandler handler)
    {
        Changed += handler;
    }

    public void Unsubscribe(EventHandler handler)
    {
        Changed -= handler;
    }

    public void Reset()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
