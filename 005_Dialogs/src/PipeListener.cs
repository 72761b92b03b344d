/*
 * Runs a background loop that connects as a client to a named pipe for one process id. It reads
 * message-mode packets as UTF-8 JSON and raises message, closing, disconnect and reconnect
 * callbacks. Handler chains are updated lock-free by compare-and-swap, so subscribers may change
 * from any thread while the loop reads them. Start creates the loop at most once under a lock, and
 * Stop cancels it. After Stop, Start never runs again.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrareRia.Common;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;

/// <summary>
/// 外部プロセス→アプリ一方向 IPC の受信側実装。
/// 名前付きパイプへ接続して外部プロセスが送出したメッセージを読み取り、購読者へ通知する。
///
/// 切断時の再接続は固定 3 秒間隔 (NamedPipeOperationTimeoutMs) で行う。
/// 切断・再接続・クローズ通知はそれぞれの購読者へ通知する。
/// </summary>
internal sealed class PipeListener : IDisposable
{
    /// <summary>
    /// Serves as both the connect timeout and the delay before each retry. A pipe that never
    /// appears is therefore tried about once every 6 seconds: a 3000 ms connect wait plus a 3000 ms
    /// delay.
    /// </summary>
    private const int NamedPipeOperationTimeoutMs = 3000;
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    private readonly int _pid;
    private readonly string _pipeName;
    private readonly object _gate = new object();
    /// <summary>
    /// Started on each failed pass and stopped on the next successful connect; its return values
    /// decide whether a failure warning is logged and whether the connect log carries a suppressed
    /// count.
    /// </summary>
    private readonly IntervalTimer _logSuppressor = new IntervalTimer();

    /// <summary>
    /// Multicast handler chains. They are replaced wholesale by the subscribe loops and read once
    /// with Volatile.Read before invoking, so each invoke uses a snapshot of the chain.
    /// </summary>
    private Action<ProcessLogEntry> _onMessage;
    private Action<int> _onReconnected;
    private Action<int> _onDisconnected;
    private Action<int> _onClosed;

    private CancellationTokenSource _cts;
    private Task _task;
    private bool _disposed;
    /// <summary>
    /// Set after every pass that ends without cancellation, including passes whose connect failed.
    /// It is cleared on the next successful connect, which then raises the reconnect callback.
    /// </summary>
    private bool _wasConnected;
    /// <summary>
    /// Set once by Stop and never cleared, which also blocks any later Start.
    /// </summary>
    private volatile bool _stopping;

    public PipeListener(int pid, string pipeName)
    {
        _pid = pid;
        // A dot is appended to the supplied name, so a name "abc" opens the pipe "abc.".
        _pipeName = pipeName + ".";
    }

    /// <summary>
    /// Builds the combined chain from a snapshot and retries until CompareExchange installs it over
    /// that same snapshot, so concurrent subscribers cannot overwrite each other's handlers.
    /// </summary>
    public void SubscribeMessage(Action<ProcessLogEntry> handler)
    {
        var spin = new SpinWait();
        while (true)
        {
            var current = Volatile.Read(ref _onMessage);
            var combined = (Action<ProcessLogEntry>)Delegate.Combine(current, handler);
            if (ReferenceEquals(Interlocked.CompareExchange(ref _onMessage, combined, current), current)) break;
            // Another thread changed the chain in between; back off briefly and rebuild from the
            // new value.
            spin.SpinOnce();
        }
    }

    /// <summary>
    /// Same loop using Delegate.Remove; removing a handler that is not present leaves the chain
    /// unchanged.
    /// </summary>
    public void UnsubscribeMessage(Action<ProcessLogEntry> handler)
    {
        var spin = new SpinWait();
        while (true)
        {
            var current = Volatile.Read(ref _onMessage);
            var combined = (Action<ProcessLogEntry>)Delegate.Remove(current, handler);
            if (ReferenceEquals(Interlocked.CompareExchange(ref _onMessage, combined, current), current)) break;
            spin.SpinOnce();
        }
    }

    /// <summary>
    /// Same compare-and-swap pattern, applied to the reconnect chain.
    /// </summary>
    public void SubscribeReconnected(Action<int> handler)
    {
        var spin = new SpinWait();
        while (true)
        {
            var current = Volatile.Read(ref _onReconnected);
            var combined = (Action<int>)Delegate.Combine(current, handler);
            if (ReferenceEquals(Interlocked.CompareExchange(ref _onReconnected, combined, current), current)) break;
            spin.SpinOnce();
        }
    }

    public void UnsubscribeReconnected(Action<int> handler)
    {
        var spin = new SpinWait();
        while (true)
        {
            var current = Volatile.Read(ref _onReconnected);
            var combined = (Action<int>)Delegate.Remove(current, handler);
            if (ReferenceEquals(Interlocked.CompareExchange(ref _onReconnected, combined, current), current)) break;
            spin.SpinOnce();
        }
    }

    /// <summary>
    /// 切断通知の購読ハンドラを追加する。
    /// </summary>
    /// <param name="handler">切断時に呼び出すハンドラ。</param>
    public void SubscribeMessage(Action<int> handler)
    {
        // This Action<int> overload of SubscribeMessage adds to the disconnect chain, not the
        // message chain.
        var spin = new SpinWait();
        while (true)
        {
            var current = Volatile.Read(ref _onDisconnected);
            var combined = (Action<int>)Delegate.Combine(current, handler);
            if (ReferenceEquals(Interlocked.CompareExchange(ref _onDisconnected, combined, current), current)) break;
            spin.SpinOnce();
        }
    }

    /// <summary>
    /// Removes from the disconnect chain; the overload is chosen by the Action&lt;int&gt; handler
    /// type.
    /// </summary>
    public void UnsubscribeMessage(Action<int> handler)
    {
        var spin = new SpinWait();
        while (true)
        {
            var current = Volatile.Read(ref _onDisconnected);
            var combined = (Action<int>)Delegate.Remove(current, handler);
            if (ReferenceEquals(Interlocked.CompareExchange(ref _onDisconnected, combined, current), current)) break;
            spin.SpinOnce();
        }
    }

    /// <summary>
    /// クローズ通知の購読ハンドラを追加する。
    /// </summary>
    /// <param name="handler">相手側からクローズ通知を受けたときに呼び出すハンドラ。</param>
    public void SubscribeClosed(Action<int> handler)
    {
        // Same compare-and-swap pattern, applied to the closed chain.
        var spin = new SpinWait();
        while (true)
        {
            var current = Volatile.Read(ref _onClosed);
            var combined = (Action<int>)Delegate.Combine(current, handler);
            if (ReferenceEquals(Interlocked.CompareExchange(ref _onClosed, combined, current), current)) break;
            spin.SpinOnce();
        }
    }

    public void UnsubscribeClosed(Action<int> handler)
    {
        var spin = new SpinWait();
        while (true)
        {
            var current = Volatile.Read(ref _onClosed);
            var combined = (Action<int>)Delegate.Remove(current, handler);
            if (ReferenceEquals(Interlocked.CompareExchange(ref _onClosed, combined, current), current)) break;
            spin.SpinOnce();
        }
    }

    /// <summary>
    /// IPC スレッドを起動する。
    /// 既に起動済み、または停止要求済みの場合は何もしない。
    /// </summary>
    public void Start()
    {
        // The check and the creation of _cts and _task happen under one lock, so concurrent Start
        // calls create only one loop.
        lock (_gate)
        {
            if (_task != null || _stopping) return;
            LocalLogger.Info("AppLaunchIpc", $"[pid={_pid}] thread starting: {_pipeName}", string.Empty);
            _cts = new CancellationTokenSource();
            // The loop gets the token by value, and _cts stays in the field for Stop to cancel.
            _task = Task.Run(() => RunLoop(_cts.Token));
        }
    }

    /// <summary>
    /// Marks the listener disposed and delegates to Stop; a second call returns immediately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    /// <summary>
    /// IPC スレッドに停止を要求する。
    /// </summary>
    public void Stop()
    {
        // The source is copied under the lock and cancelled outside it, so the lock is not held
        // while cancel callbacks run.
        CancellationTokenSource cts;
        lock (_gate)
        {
            if (_stopping) return;  // 二重呼出しを防ぐ
            _stopping = true;
            cts = _cts;
        }
        if (cts == null) return;  // Start() が一度も呼ばれていない場合
        LocalLogger.Info("AppLaunchIpc", $"[pid={_pid}] ForceStop requested", string.Empty);
        // ObjectDisposedException from an already disposed source is ignored, so Stop does not
        // throw in that case.
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Each outer pass opens a fresh pipe and reads until the pipe ends or breaks, then disposes
    /// it. Unless cancelled, it then raises the disconnect callback and waits before the next
    /// attempt. Only cancellation ends the loop.
    /// </summary>
    private void RunLoop(CancellationToken token)
    {
        // One 64 KB buffer is reused for every read. A longer message arrives across several
        // reads, and each chunk is decoded and parsed on its own: a 102,400-byte message becomes a
        // 65,536-byte chunk and a 36,864-byte chunk.
        var buffer = new byte[64 * 1024];
        while (!token.IsCancellationRequested)
        {
            NamedPipeClientStream pipe = null;
            bool firstFailure = false;
            try
            {
                pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
                // Throws TimeoutException if no server accepts within 3000 ms; that case is
                // handled below like any other failure.
                pipe.Connect(NamedPipeOperationTimeoutMs);
                // ReadMode can only be set on a connected pipe, so it must follow Connect.
                pipe.ReadMode = PipeTransmissionMode.Message;

                long suppressedCount;
                double disconnectedSeconds;
                // A true result means failures were recorded before this connect, so the log adds
                // the suppressed count and the outage length.
                if (_logSuppressor.Stop(DateTime.Now, out suppressedCount, out disconnectedSeconds))
                {
                    LocalLogger.Info("AppLaunchIpc",
                        $"[pid={_pid}] connected (suppressed={suppressedCount}, disconnected={disconnectedSeconds:0.#}s)",
                        string.Empty);
                }
                else
                {
                    LocalLogger.Info("AppLaunchIpc", $"[pid={_pid}] connected", string.Empty);
                }
                // An earlier pass ended without cancellation, so this connect counts as a
                // reconnect and raises the callback once.
                if (_wasConnected)
                {
                    _wasConnected = false;
                    // Checked again because Stop may have been called while Connect was waiting.
                    if (!token.IsCancellationRequested)
                    {
                        try { Volatile.Read(ref _onReconnected)?.Invoke(_pid); }
                        catch { /* 購読者由来の例外は握りつぶす */ }
                        LocalLogger.Info("AppLaunchIpc", $"[pid={_pid}] reconnected", string.Empty);
                    }
                }

                while (!token.IsCancellationRequested)
                {
                    int read;
                    try
                    {
                        // Blocks until a message arrives. The token is not passed here, so Stop is
                        // noticed only after this read returns or the pipe breaks.
                        read = pipe.Read(buffer, 0, buffer.Length);
                    }
                    catch (IOException)
                    {
                        // pipe broken are recoverable: fall through to reconnect.
                        LocalLogger.Info("AppLaunchIpc", $"[pid={_pid}] read ended", string.Empty);
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }

                    // Zero bytes means the server closed its end; leave the read loop and
                    // reconnect.
                    if (read == 0)
                    {
                        LocalLogger.Info("AppLaunchIpc", $"[pid={_pid}] read ended: pipe closed", string.Empty);
                        break;
                    }

                    // Trailing CR and LF are stripped, so a packet like {"type":"x"}\r\n parses;
                    // packets that are blank after trimming are skipped.
                    string text = Utf8NoBom.GetString(buffer, 0, read);
                    text = text.TrimEnd('\r', '\n');
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        HandleMessage(text, token);
                    }
                }
            }
            catch (TimeoutException)
            {
                // Records this failure time; the warning is written only when Start reports it.
                firstFailure = _logSuppressor.Start(DateTime.Now);
                if (firstFailure)
                {
                    LocalLogger.Warn("AppLaunchIpc", $"[pid={_pid}] pipe not found (TimeoutException {NamedPipeOperationTimeoutMs}ms)", string.Empty);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the outer loop at once, skipping the disconnect callback and
                // the retry delay.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is treated like a timeout: logged only when Start reports it,
                // then retried.
                firstFailure = _logSuppressor.Start(DateTime.Now);
                if (firstFailure)
                {
                    LocalLogger.Warn("AppLaunchIpc", $"[pid={_pid}] wait failed: {ex.GetType().Name}: {ex.Message}", string.Empty);
                }
            }
            finally
            {
                // The pipe is disposed on every exit from the try, including failed connects, so
                // each pass starts from a new stream.
                try { pipe?.Dispose(); } catch { }
            }

            // Reached after any failed connect or ended read, unless cancelled. The disconnect
            // callback fires even when this pass never connected.
            if (!token.IsCancellationRequested)
            {
                _wasConnected = true;
                try { Volatile.Read(ref _onDisconnected)?.Invoke(_pid); }
                catch { /* 購読者由来の例外は握りつぶす */ }
                if (firstFailure)
                {
                    LocalLogger.Info("AppLaunchIpc", $"[pid={_pid}] disconnected; retry in {NamedPipeOperationTimeoutMs}ms", string.Empty);
                }
                try
                {
                    // Waits 3000 ms; cancellation during the wait surfaces as AggregateException
                    // and ends the loop.
                    Task.Delay(NamedPipeOperationTimeoutMs, token).Wait();
                }
                catch (AggregateException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>受信したメッセージを解析し、種別に応じて購読者へ通知する。</summary>
    /// <param name="text">受信文字列。</param>
    /// <param name="token">キャンセルトークン。</param>
    private void HandleMessage(string text, CancellationToken token)
    {
        // Returns early for blank text or after cancellation, so no callback fires once Stop has
        // been requested.
        if (string.IsNullOrWhiteSpace(text)) return;
        if (token.IsCancellationRequested) return;

        try
        {
            // A missing "type" becomes an empty string, so such packets are still delivered as
            // messages with an empty name.
            string messageType = JObject.Parse(text).Value<string>("type") ?? string.Empty;
            // A closing message raises only the closed callback. It does not end the loop, which
            // keeps reading until the pipe itself ends.
            if (messageType == "closing")
            {
                LocalLogger.Info("AppLaunchIpc", $"[pid={_pid}] remote closing received", string.Empty);
                try { Volatile.Read(ref _onClosed)?.Invoke(_pid); }
                catch { /* 購読者由来の例外は握りつぶす */ }
                return;
            }

            // The entry carries this listener's pid, the type as its name, the raw JSON text as
            // details and the local receive time.
            var entry = new ProcessLogEntry { Pid = _pid };
            entry.SetName(messageType);
            entry.SetDetails(text);
            entry.SetTimestamp(DateTime.Now);
            try { Volatile.Read(ref _onMessage)?.Invoke(entry); }
            catch { /* 購読者由来の例外は握りつぶす */ }
        }
        catch (Exception ex)
        {
            // Text that is not a JSON object, such as a partial chunk or an array, is logged and
            // dropped; reading continues.
            LocalLogger.Warn("AppLaunchIpc", $"[pid={_pid}] parse error: {ex.Message}", string.Empty);
        }
    }
}
