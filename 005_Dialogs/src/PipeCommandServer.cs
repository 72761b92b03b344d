/*
 * Runs a named-pipe server through which other processes register themselves with a
 * ProcessRegistry. Start launches one background loop that repeatedly creates a server instance
 * and waits for a client. The loop hands each connected instance to its own task so it can accept
 * the next client at once. Each session reads one JSON line, checks the command, registers the
 * process and writes one JSON line back before the pipe is disposed. Stop cancels the loop and
 * waits briefly for it to end, and Dispose calls Stop.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrareRia.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;

// ── 进程唯一 Pipe 服务器 ──
// - 事件循环：循环 WaitForConnection，连接后交由独立任务处理，绝不让坏连接杀死循环
// - Dispose 随宿主退出取消循环并释放 Pipe
internal sealed class PipeCommandServer : IDisposable
{
    /// <summary>
    /// Encoding without a byte-order mark, so the line read and the line written start directly
    /// with JSON.
    /// </summary>
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    private readonly ProcessRegistry _registry;
    /// <summary>
    /// Throttles the warning for repeated instance-creation failures. Its Start decides whether to
    /// log, and its Stop reports what was held back once creation works again.
    /// </summary>
    private readonly IntervalTimer _callLimiter = new IntervalTimer();
    /// <summary>
    /// Guards _loopCts and _loopTask so Start and Stop see them as a consistent pair.
    /// </summary>
    private readonly object _gate = new object();
    private CancellationTokenSource _loopCts;
    private Task _loopTask;

    public PipeCommandServer(ProcessRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(ResourceStrings.fqv(-1226095765));
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_loopTask != null)
            {
                LocalLogger.Warn("IpcPipeServer", "循环已在运行，忽略重复 Start");
                return;
            }
            LocalLogger.Info("IpcPipeServer", "启动循环");
            _loopCts = new CancellationTokenSource();
            _loopTask = Task.Run(() => LoopAsync(_loopCts.Token));
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_loopTask == null) { return; }
            LocalLogger.Info("IpcPipeServer", "停止循环");
            _loopCts.Cancel();
        }

        // Waits at most five seconds; a cancelled or faulted loop task throws here and is ignored.
        // The fields are then cleared so a later Start can launch a new loop.
        try { _loopTask.Wait(TimeSpan.FromSeconds(5)); } catch { }

        lock (_gate)
        {
            _loopCts.Dispose();
            _loopCts = null;
            _loopTask = null;
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // The access rules are built once and reused for every instance.
        PipeSecurity sec = BuildPipeSecurity();

        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream pipe = null;
            try
            {
                // Allows up to 10 instances at once, in message mode with 4096-byte buffers;
                // instances still serving sessions count toward that limit.
                pipe = new NamedPipeServerStream(
                    ResourceStrings.fqv(-1226095707),
                    PipeDirection.InOut,
                    10,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous,
                    4096, 4096, sec);
            }
            catch (Exception ex)
            {
                if (_callLimiter.Start(DateTime.Now))
                {
                    LocalLogger.Warn("IpcPipeServer", "创建 Pipe 实例失败: " + ex.Message);
                }
                // A failed creation is retried after one second. A cancellation during this delay
                // throws out of LoopAsync and ends the loop task, which Stop's wait absorbs.
                await Task.Delay(1000, ct).ConfigureAwait(false);
                continue;
            }

            // When the limiter's Stop returns true after a successful creation, it logs the
            // suppressed count and kilobytes the limiter reports.
            if (_callLimiter.Stop(DateTime.Now, out long suppressed, out double suppressedKb))
            {
                LocalLogger.Info("IpcPipeServer",
                    string.Format(ResourceStrings.fqv(-1226095640), suppressed, suppressedKb));
            }

            try
            {
                await WaitForConnectionCancellableAsync(pipe, ct).ConfigureAwait(false);
                // Not awaited: the session task owns and disposes the pipe while the loop goes
                // back to create the next instance.
                Task.Run(() => HandleConnectionAsync(pipe));
            }
            catch (OperationCanceledException)
            {
                // Cancellation while waiting disposes the unconnected instance and leaves the
                // loop.
                try { pipe.Dispose(); } catch { }
                break;
            }
            catch (Exception ex)
            {
                // Any other wait failure only disposes this instance, and the loop carries on.
                LocalLogger.Warn("IpcPipeServer", "会话异常: " + ex.Message);
                try { pipe.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// DACL：已验证用户、内置 Users 组可读写；当前用户 SID 完全控制。
    /// </summary>
    private static PipeSecurity BuildPipeSecurity()
    {
        // Grants read-write to authenticated users and the built-in Users group, and full control
        // to the current user when its SID can be read.
        var sec = new PipeSecurity();
        const PipeAccessRights rw =
            PipeAccessRights.ReadWrite;

        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            rw, AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            rw, AccessControlType.Allow));

        // 当前用户 SID
        try
        {
            SecurityIdentifier currentUser = WindowsIdentity.GetCurrent()?.User;
            if (currentUser != null)
            {
                sec.AddAccessRule(new PipeAccessRule(
                    currentUser,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            }
        }
        catch { /* 取不到即不添加 */ }

        return sec;
    }

    // ── 会话处理 ──

    /// <summary>
    /// 等待一次连接，可随取消令牌中止。
    /// </summary>
    private static async Task WaitForConnectionCancellableAsync(
        NamedPipeServerStream pipe, CancellationToken ct)
    {
        // Turns the Begin/End wait into a task that cancellation can end early. Whichever comes
        // first (cancellation, connection or error) settles the task, and the later TrySet calls
        // do nothing.
        var tcs = new TaskCompletionSource<bool>();
        CancellationTokenRegistration reg = ct.Register(() => tcs.TrySetCanceled());
        try
        {
            pipe.BeginWaitForConnection(ar =>
            {
                try
                {
                    pipe.EndWaitForConnection(ar);
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
                finally
                {
                    reg.Dispose();
                }
            }, null);
            // On cancellation this throws TaskCanceledException, an OperationCanceledException.
            // LoopAsync treats that as shutdown and disposes the pipe while the wait may still be
            // pending.
            await tcs.Task.ConfigureAwait(false);
        }
        catch
        {
            reg.Dispose();
            throw;
        }
    }

    /// <summary>单次会话：读一行 → 解析 → 派发 → 写一行，结束后释放 Pipe。</summary>
    private async Task HandleConnectionAsync(NamedPipeServerStream pipe)
    {
        try
        {
            // leaveOpen stops the reader and writer from closing the pipe, leaving the finally
            // block as its single disposer; AutoFlush sends the reply without an explicit flush.
            using (var reader = new StreamReader(pipe, Utf8NoBom, false, 4096, leaveOpen: true))
            using (var writer = new StreamWriter(pipe, Utf8NoBom, 4096, leaveOpen: true) { AutoFlush = true })
            {
                // Returns null if the client closes without sending a line, and DispatchLine
                // answers that with an error reply.
                string line = await reader.ReadLineAsync().ConfigureAwait(false);
                string response = DispatchLine(line);
                await writer.WriteLineAsync(response).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Failures in reading, dispatching or writing are logged here, including exceptions
            // from DispatchLine other than JsonException; the client then gets no reply.
            LocalLogger.Warn("IpcPipeServer", "会话异常: " + ex.Message);
        }
        finally
        {
            try { pipe.Dispose(); } catch { }
        }
    }

    /// <summary>解析一行请求并登记进程实例，返回一行 JSON 应答。</summary>
    private string DispatchLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return ErrorResponse(ResourceStrings.fqv(-1226095601));
        }

        LocalLogger.Info("IpcPipeServer", ResourceStrings.fqv(-1226095557) + line);

        try
        {
            JObject request = JObject.Parse(line);
            string command = request.Value<string>(ResourceStrings.fqv(-1226108952));
            // Any command other than the one expected string gets an error reply.
            if (command != ResourceStrings.fqv(-1226095523))
            {
                LocalLogger.Warn("IpcPipeServer", ResourceStrings.fqv(-1226095541) + command);
                return ErrorResponse(ResourceStrings.fqv(-1226095504));
            }

            // A missing process id or window handle reads as 0, because Value returns the type's
            // default for an absent key.
            int processId = request.Value<int>(ResourceStrings.fqv(-1226123012));
            long windowHandle = request.Value<long?>(ResourceStrings.fqv(-1226123065)).GetValueOrDefault();
            string versionText = request.Value<string>(ResourceStrings.fqv(-1226095204)) ?? ResourceStrings.fqv(-1226110927);
            int? majorVersion = request.Value<int?>(ResourceStrings.fqv(-1226095222));
            // An explicit major version wins; otherwise it comes from the version text, so
            // "12.5.3" gives 12.
            int major = majorVersion.HasValue ? majorVersion.GetValueOrDefault() : ParseLeadingNumber(versionText);
            string clientPath = request.Value<string>(ResourceStrings.fqv(-1226095182));
            string sessionTag = request.Value<string>(ResourceStrings.fqv(-1226095200)) ?? string.Empty;
            string rootHint = request.Value<string>(ResourceStrings.fqv(-1226095159)) ?? string.Empty;

            // The process id must be positive and the client path non-blank; otherwise nothing is
            // registered.
            if (processId <= 0 || string.IsNullOrWhiteSpace(clientPath))
            {
                return ErrorResponse(ResourceStrings.fqv(-1226082148));
            }

            if (!string.IsNullOrWhiteSpace(sessionTag))
            {
                LocalLogger.Info("IpcPipeServer", ResourceStrings.fqv(-1226095109) + sessionTag);
            }

            string installRoot = InstallLocator.ResolveInstallRoot(rootHint);
            string defaultRoot = InstallLocator.GetDefaultRootFolder();

            LocalLogger.Info("IpcPipeServer",
                string.Format(ResourceStrings.fqv(-1226095302), processId, windowHandle, versionText, clientPath));

            // Values go to RegisterInstance under different names: the client path as pipePrefix,
            // the default root as protocolDir, the session tag as protocolVersion, and bitness
            // left null.
            _registry.RegisterInstance(processId, new IntPtr(windowHandle), versionText, major,
                pipePrefix: clientPath, protocolDir: defaultRoot, installRoot: installRoot, protocolVersion: sessionTag, bitness: null);

            // The success reply is a status entry plus the two roots, with nulls replaced by empty
            // strings. Formatting.None keeps it on one line, which WriteLineAsync ends with a
            // newline.
            return new JObject
            {
                [ResourceStrings.fqv(-1226105028)] = ResourceStrings.fqv(-1226107182),
                [ResourceStrings.fqv(-1226095241)] = installRoot ?? string.Empty,
                [ResourceStrings.fqv(-1226095260)] = defaultRoot ?? string.Empty
            }.ToString(Formatting.None);
        }
        catch (JsonException ex)
        {
            // Malformed JSON, including valid JSON that is not an object, is logged and answered
            // with an error reply.
            LocalLogger.Warn("IpcPipeServer", ResourceStrings.fqv(-1226094959) + ex.Message);
            return ErrorResponse(ResourceStrings.fqv(-1226094937));
        }
    }

    private static string ErrorResponse(string message)
    {
        // Same one-line shape as the success reply; one resource string serves as both the status
        // value and the key that holds the message.
        return new JObject
        {
            [ResourceStrings.fqv(-1226105028)] = ResourceStrings.fqv(-1226164395),
            [ResourceStrings.fqv(-1226164395)] = message
        }.ToString(Formatting.None);
    }

    /// <summary>取文本中第一段连续数字；没有或无法解析时返回 0。</summary>
    internal static int ParseLeadingNumber(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        // Collects the first run of digits and stops at the first non-digit after it: "v12.5"
        // gives "12", and "abc" gives nothing.
        string digits = string.Empty;
        foreach (char c in text)
        {
            if (char.IsDigit(c))
            {
                digits += c.ToString();
            }
            else if (digits.Length > 0)
            {
                break;
            }
        }

        // Returns 0 for an empty run or one too large for int, such as "99999999999". It also
        // returns 0 for digits from other scripts, which char.IsDigit accepts but int.TryParse
        // rejects.
        if (digits.Length <= 0 || !int.TryParse(digits, out int value))
        {
            return 0;
        }
        return value;
    }
}
