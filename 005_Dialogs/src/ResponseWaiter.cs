using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

/// <summary>
/// Matches replies to their awaiting callers, keyed by the message id.
/// Every awaiter has its own timeout task: if no answer comes, the key is
/// removed and the caller gets null - a message never waits forever.
/// A late reply for an already-expired id is dropped.
/// </summary>
internal static class ResponseWaiter
{
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> Replies =
        new ConcurrentDictionary<string, TaskCompletionSource<JObject>>();

    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    public static Task<JObject> WaitForResponse(string id, TimeSpan? timeout)
    {
        TaskCompletionSource<JObject> tcs = new TaskCompletionSource<JObject>();
        // Ids must be unique among pending waits, because the indexer replaces any existing entry
        // for the same id.
        Replies[id] = tcs;
        TimeSpan delay = timeout ?? DefaultTimeout;
        // A zero or negative timeout starts no timer, so that wait ends only through
        // CompleteResponse.
        if (delay > TimeSpan.Zero)
            Task.Delay(delay).ContinueWith(t =>
            {
                TaskCompletionSource<JObject> removed;
                // Both the timer and CompleteResponse use TryRemove, so only the one that removes
                // the entry first completes the task.
                if (Replies.TryRemove(id, out removed))
                    removed.TrySetResult(null);
            });
        return tcs.Task;
    }

    /// <returns>True when a caller was waiting for this id.</returns>
    public static bool CompleteResponse(string id, JObject reply)
    {
        TaskCompletionSource<JObject> tcs;
        if (Replies.TryRemove(id, out tcs))
        {
            tcs.TrySetResult(reply);
            return true;
        }
        return false;
    }
}
