/*
 * Tracks running target processes by PID and talks to each over named pipes, keeping UI-bound
 * collections in step with its internal state. A new PID enters through RegisterInstance, which
 * stores a CdrInstance under the sync lock, publishes a lock-free array snapshot and informs the
 * ActiveItemTracker; AttachInstance then creates the command client, event listener and service,
 * and starts a 5-second monitor timer. Pipe events flow into HandleEvent, which updates counters
 * and connection state, completes waiting responses, dispatches registered commands, forwards data
 * to foreground sessions and schedules toolbar setup. Each timer tick runs CheckInstances, which
 * removes dead processes and closed windows, probes silent instances and ages the pending starts
 * recorded by ScanProcesses or StartTrackingProcess.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrareRia.Common;
using BrareRia.Cdr;
using Dialogs;
using System.IO.Pipes;
using System.Threading.Tasks;
using SilverUtil.Logging;

sealed class ProcessRegistry : IDisposable
{
    /// <summary>
    /// Guards instances, pendingStarts, recentEvents, command lookups, per-instance state fields
    /// and the start and stop of the monitor timer.
    /// </summary>
    readonly object sync = new object();
    /// <summary>
    /// Authoritative PID-to-instance map. It is changed only under sync, through StoreInstance,
    /// TakeInstance or Dispose, and each of these republishes snapshot.
    /// </summary>
    readonly Dictionary<int, CdrInstance> instances = new Dictionary<int, CdrInstance>();
    /// <summary>
    /// Copy of instances.Values that is replaced whole after every change. FindInstance and the
    /// tracker read it without locking, and volatile makes the newly assigned array visible to
    /// other threads.
    /// </summary>
    volatile CdrInstance[] snapshot = new CdrInstance[0];
    readonly ActiveItemTracker monitor;
    /// <summary>
    /// Runs actions that touch the observable collections. By default it is a blocking Invoke on
    /// the WPF dispatcher, and SetDispatcher can replace it.
    /// </summary>
    Action<Action> dispatcher = InvokeOnUi;
    /// <summary>
    /// Rolling buffer of pipe events, capped at 500 entries by HandleEvent.
    /// </summary>
    readonly List<ProcessLogEntry> recentEvents = new List<ProcessLogEntry>();
    /// <summary>
    /// Minimum gap between toolbar configuration attempts, passed to ReminderTiming.
    /// </summary>
    static readonly TimeSpan ToolbarRetryInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A Connected instance that is silent for longer than this (90 s) is pinged by
    /// ProbeStaleInstance.
    /// </summary>
    static readonly TimeSpan StaleEventTimeout = TimeSpan.FromSeconds(90);
    Timer monitorTimer;
    private bool monitorRunning;
    /// <summary>
    /// PIDs whose pipe answered a ping but that have not registered yet, together with the ping
    /// time and whether a warning was logged. CheckInstances ages these entries.
    /// </summary>
    readonly Dictionary<int, PendingStart> pendingStarts = new Dictionary<int, PendingStart>();
    /// <summary>
    /// Cumulative number of pending-start warnings, included in each warning's log text.
    /// </summary>
    int unregisteredWarnings;
    /// <summary>
    /// Not consulted by any method here; it is only exposed through IsEnabled and SetEnabled.
    /// </summary>
    bool enabled;
    Action<CdrInstance> instanceAdded;
    Action<CdrInstance> instanceRemoved;
    Action<ProcessLogEntry> eventReceived;
    readonly ObservableCollection<CdrInstance> instanceList = new ObservableCollection<CdrInstance>();
    readonly ObservableCollection<ProcessLogEntry> eventLog = new ObservableCollection<ProcessLogEntry>();
    /// <summary>
    /// Maps a command name to its handler; the last registration for a name replaces any earlier
    /// one.
    /// </summary>
    readonly Dictionary<string, Action<int>> commands = new Dictionary<string, Action<int>>();
    /// <summary>
    /// Process names that IsTargetProcess matches case-insensitively and that ScanProcesses
    /// enumerates.
    /// </summary>
    static readonly string[] ProcessNames = new[] { ResourceStrings.fqv(-1226105125), ResourceStrings.fqv(-1226105140), };
    public ProcessRegistry()
    {
        // The tracker receives GetInstanceSnapshot as a delegate, so every call reads the current
        // array rather than one captured at construction.
        monitor = new ActiveItemTracker(GetInstanceSnapshot);
    }

    /// <summary>
    /// Win32 IsWindow, used only by HasLiveWindow.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    static extern bool IsWindow(IntPtr hWnd);
    public ActiveItemTracker GetMonitor() => monitor;
    internal Action<Action> GetDispatcher() => dispatcher;
    internal void SetDispatcher(Action<Action> value) => dispatcher = value;
    /// <summary>
    /// Does nothing when no WPF Application exists. Otherwise Invoke blocks the caller until the UI
    /// thread has run the action.
    /// </summary>
    static void InvokeOnUi(Action action) => Application.Current?.Dispatcher.Invoke(action);
    public ObservableCollection<CdrInstance> Instances => instanceList;
    public ObservableCollection<ProcessLogEntry> GetEventLog() => eventLog;
    public bool IsEnabled() => enabled;
    public void SetEnabled(bool value) => enabled = value;
    /// <summary>
    /// Lock-free subscription. It combines the handler with the delegate it read and retries
    /// through CompareExchange if another thread replaced the field in between. The other five add
    /// and remove methods use the same loop.
    /// </summary>
    public void AddInstanceAdded(Action<CdrInstance> handler)
    {
        Action<CdrInstance> current = instanceAdded, previous;
        do
        {
            previous = current;
            Action<CdrInstance> combined = (Action<CdrInstance>)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref instanceAdded, combined, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// Delegate.Remove drops the last occurrence of handler. If handler was never subscribed, the
    /// field keeps its value and the loop ends after one pass.
    /// </summary>
    public void RemoveInstanceAdded(Action<CdrInstance> handler)
    {
        Action<CdrInstance> current = instanceAdded, previous;
        do
        {
            previous = current;
            Action<CdrInstance> remaining = (Action<CdrInstance>)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref instanceAdded, remaining, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// Same compare-and-swap loop as AddInstanceAdded, applied to the removal notification.
    /// </summary>
    public void AddInstanceRemoved(Action<CdrInstance> handler)
    {
        Action<CdrInstance> current = instanceRemoved, previous;
        do
        {
            previous = current;
            Action<CdrInstance> combined = (Action<CdrInstance>)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref instanceRemoved, combined, previous);
        }
        while (current != previous);
    }

    public void RemoveInstanceRemoved(Action<CdrInstance> handler)
    {
        Action<CdrInstance> current = instanceRemoved, previous;
        do
        {
            previous = current;
            Action<CdrInstance> remaining = (Action<CdrInstance>)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref instanceRemoved, remaining, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// Subscribers are invoked from HandleEvent for every event, on the thread that delivered it.
    /// </summary>
    public void AddEventReceived(Action<ProcessLogEntry> handler)
    {
        Action<ProcessLogEntry> current = eventReceived, previous;
        do
        {
            previous = current;
            Action<ProcessLogEntry> combined = (Action<ProcessLogEntry>)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref eventReceived, combined, previous);
        }
        while (current != previous);
    }

    public void RemoveEventReceived(Action<ProcessLogEntry> handler)
    {
        Action<ProcessLogEntry> current = eventReceived, previous;
        do
        {
            previous = current;
            Action<ProcessLogEntry> remaining = (Action<ProcessLogEntry>)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref eventReceived, remaining, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// Adapts a parameterless handler so that it ignores the PID passed at dispatch.
    /// </summary>
    public void RegisterCommand(string command, Action handler)
    {
        RegisterCommand(command, pid => handler());
    }

    /// <summary>
    /// Overwrites any handler already registered under the same name.
    /// </summary>
    public void RegisterCommand(string command, Action<int> handler)
    {
        commands[command] = handler;
    }

    /// <summary>
    /// Adds a new PID or refreshes an existing one. A blank bitness is first looked up from the
    /// process and then normalized against the major version. An existing PID is updated in place
    /// and the method returns early, with no UI add, no notification and no attach. A new PID is
    /// stored as Registered, appended to Instances, triggers a foreground reselection and is then
    /// attached over pipePrefix.
    /// </summary>
    public void RegisterInstance(int pid, IntPtr hwnd, string cdrVersion, int cdrVersionMajor, string pipePrefix, string protocolDir, string installRoot, string protocolVersion, string bitness)
    {
        CdrInstance existing;
        CdrInstance added = null;
        if (string.IsNullOrWhiteSpace(bitness))
            bitness = ProcessNameResolver.GetProcessBitness(pid);

        bitness = CdrPathResolver.NormalizeBitness(cdrVersionMajor, bitness);
        lock (sync)
        {
            // Keeps the same object so that subscribers and the UI already holding it stay valid.
            // PipePrefix is not updated on this path.
            if (instances.TryGetValue(pid, out existing))
            {
                LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226105092), pid));
                existing.Hwnd = hwnd;
                existing.CdrVersion = cdrVersion;
                existing.CdrVersionMajor = cdrVersionMajor;
                existing.ProtocolDir = protocolDir;
                existing.InstallRoot = installRoot;
                existing.ProtocolVersion = protocolVersion;
                // A blank normalized bitness leaves the previously known value in place.
                if (!string.IsNullOrWhiteSpace(bitness))
                    existing.Bitness = bitness;

                existing.RegisteredAt = DateTime.Now;
                return;
            }

            CdrInstance instance = new CdrInstance
            {
                Pid = pid,
                Hwnd = hwnd,
                CdrVersion = cdrVersion,
                CdrVersionMajor = cdrVersionMajor,
                PipePrefix = pipePrefix,
                ProtocolDir = protocolDir,
                InstallRoot = installRoot,
                ProtocolVersion = protocolVersion,
                Bitness = bitness,
                RegisteredAt = DateTime.Now,
                State = ConnectionState.Registered
            };
            StoreInstance(instance);
            LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226105337), pid, cdrVersion, hwnd));
            added = instance;
        }

        // The UI add and the selection request run after the lock is released, so the dispatcher's
        // blocking Invoke never runs while sync is held.
        if (added != null)
        {
            GetDispatcher()(() => instanceList.Add(added));
            GetMonitor().RequestSelection(ChangeNotifier2.GetForegroundProcessId());
        }

        // Only new registrations reach this line, because the existing-PID path returned inside
        // the lock.
        AttachInstance(pid, pipePrefix);
    }

    /// <summary>
    /// The caller must hold sync. Overwrites any entry with the same PID, republishes snapshot and
    /// marks the PID as known to the tracker.
    /// </summary>
    void StoreInstance(CdrInstance instance)
    {
        instances[instance.Pid] = instance;
        RefreshSnapshot();
        this.GetMonitor().MarkKnown(instance.Pid);
    }

    /// <summary>
    /// The caller must hold sync. Returns null when the PID is absent, leaving snapshot and the
    /// tracker unchanged.
    /// </summary>
    CdrInstance TakeInstance(int pid)
    {
        CdrInstance instance;
        if (instances.TryGetValue(pid, out instance) == false)
            return null;

        instances.Remove(pid);
        RefreshSnapshot();
        this.GetMonitor().Forget(pid);
        return instance;
    }

    /// <summary>
    /// ToArray builds a new array, so a reader still holding the previous snapshot keeps a
    /// consistent view.
    /// </summary>
    void RefreshSnapshot() => snapshot = instances.Values.ToArray();
    /// <summary>
    /// Stores the instance only, without the UI add, notification or pipe attach that
    /// RegisterInstance performs.
    /// </summary>
    internal void AddInstance(CdrInstance instance)
    {
        lock (sync)
            StoreInstance(instance);
    }

    /// <summary>
    /// Returns quietly when the PID is not registered. Otherwise it creates a command client with a
    /// 120000 ms timeout, pings it once for logging, and starts a listener whose callbacks feed
    /// HandleEvent, DisconnectInstance, MarkReconnected and HandleClosed. It then starts the
    /// monitor, sets the state to Registered, builds the CdrService over the command client and
    /// raises instanceAdded.
    /// </summary>
    internal void AttachInstance(int pid, string pipeName)
    {
        CdrInstance instance;
        lock (sync)
        {
            if (instances.TryGetValue(pid, out instance) == false)
                return;
        }

        // Client and listener setup happen outside the lock because connecting and pinging can
        // block.
        PipeMessageClient client = new PipeMessageClient(pid, pipeName, 120000);
        instance.CommandClient = client;
        // The ping result is only logged; an unreachable instance is still attached.
        bool reachable = client.Ping();
        LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226105268), pid, reachable ? ResourceStrings.fqv(-1226167978) : ResourceStrings.fqv(-1226105245)));
        PipeListener listener = new PipeListener(pid, pipeName);
        listener.SubscribeMessage((ProcessLogEntry entry) => HandleEvent(instance, entry));
        listener.SubscribeMessage((int id) => DisconnectInstance(id));
        listener.SubscribeReconnected(MarkReconnected);
        listener.SubscribeClosed(HandleClosed);
        listener.Start();
        instance.EventListener = listener;
        // Has no effect if the timer is already running.
        StartMonitor();
        lock (sync)
        {
            instance.State = ConnectionState.Registered;
        }

        instance.CdrService = new CdrService(new JsonResolverAdapter(instance.CommandClient), instance.Pid, instance.Hwnd);
        try
        {
            // Subscriber exceptions are swallowed so that one handler cannot abort attachment.
            // Every other notification site does the same.
            instanceAdded?.Invoke(instance);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Inside the lock it records the event time and count, activates the instance in the tracker
    /// on a selection-type event, promotes the state to Connected, completes a pending response by
    /// request id and appends the event to the bounded buffer. Outside the lock it appends to the
    /// UI log, then handles command, bridge-mode and session events, notifies subscribers and
    /// schedules toolbar setup.
    /// </summary>
    internal void HandleEvent(CdrInstance instance, ProcessLogEntry entry)
    {
        IPipeClient session = null;
        string requestId, commandName;
        lock (sync)
        {
            instance.LastEventAt = entry.GetTimestamp();
            instance.EventCount++;
            if (entry.GetName() == ResourceStrings.fqv(-1226104941))
            {
                instance.LastSelectionChangedAt = entry.GetTimestamp();
                GetMonitor().Activate(instance);
            }

            // Any event, even one arriving after Disconnected, shows the pipe is alive, so the
            // state returns to Connected and the change is logged once.
            if (instance.State != ConnectionState.Connected)
            {
                instance.State = ConnectionState.Connected;
                LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226104901), instance.Pid, entry.GetName()));
            }

            // This event's details carry a request id and a result object; the result is null when
            // the field is missing or is not an object. Parse errors are ignored so that a
            // malformed reply cannot stop event handling.
            if (entry.GetName() == ResourceStrings.fqv(-1226105068))
                try
                {
                    JObject payload = JObject.Parse(entry.GetDetails());
                    requestId = payload.Value<string>(ResourceStrings.fqv(-1226176446));
                    JObject result = payload[ResourceStrings.fqv(-1226105028)] as JObject;
                    if (!string.IsNullOrEmpty(requestId))
                        ResponseWaiter.CompleteResponse(requestId, result);
                }
                catch
                {
                }

            recentEvents.Add(entry);
            // For example, appending the 501st entry removes the oldest one, leaving 500.
            while (recentEvents.Count > 500)
                recentEvents.RemoveAt(0);
        }

        // Calls BeginInvoke directly instead of the dispatcher field, so the append is queued
        // asynchronously and may land after the code below has run. It is skipped when no
        // Application exists.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() => eventLog.Add(entry)));
        if (entry.GetName() == ResourceStrings.fqv(-1226105041))
            try
            {
                JObject payload = JObject.Parse(entry.GetDetails());
                // A missing target falls back to the same value that DispatchCommand treats as
                // local.
                string target = payload.Value<string>(ResourceStrings.fqv(-1226104998)) ?? ResourceStrings.fqv(-1226105013);
                commandName = payload.Value<string>(ResourceStrings.fqv(-1226105024));
                if (!string.IsNullOrEmpty(commandName))
                    DispatchCommand(target, commandName, entry.Pid);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(ResourceStrings.fqv(-1226105396), ResourceStrings.fqv(-1226104977) + ex.Message);
            }

        // On this event, manual bridge mode is cleared for the PID and any foreground session for
        // it is flushed. Failures are only logged.
        if (entry.GetName() == ResourceStrings.fqv(-1226108795))
            try
            {
                BridgeModeRegistry.SetManualMode(entry.Pid, false);
                ForegroundWindowTracker.GetInstance()?.GetSession(entry.Pid)?.Flush();
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(ResourceStrings.fqv(-1226105396), ResourceStrings.fqv(-1226108760) + ex.Message);
            }

        // Two event names share the session lookup: the first is passed to Notify, the second to
        // Reply. Both do nothing when no session exists for the PID.
        if (entry.GetName() == ResourceStrings.fqv(-1226108682) || entry.GetName() == ResourceStrings.fqv(-1226108899))
            try
            {
                session = ForegroundWindowTracker.GetInstance()?.GetSession(entry.Pid);
                if (entry.GetName() == ResourceStrings.fqv(-1226108682))
                {
                    if (session != null)
                        session.Notify(entry.GetDetails());
                }
                else if (session != null)
                    session.Reply(entry.GetDetails());
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(ResourceStrings.fqv(-1226105396), ResourceStrings.fqv(-1226108928) + entry.GetName() + ResourceStrings.fqv(-1226174468) + ex.Message);
            }

        try
        {
            eventReceived?.Invoke(entry);
        }
        catch
        {
        }

        // The locked block above set the state to Connected, so this normally holds unless another
        // thread changed it in the meantime. ScheduleToolbarInit applies its own throttling.
        if (instance.State == ConnectionState.Connected)
            ScheduleToolbarInit(instance);
    }

    /// <summary>
    /// Handles only an empty target or the local default; any other target is just logged. The
    /// handler is looked up under sync and then run through the dispatcher, outside the lock, with
    /// the PID from the event.
    /// </summary>
    void DispatchCommand(string target, string command, int pid)
    {
        Action<int> handler;
        if (string.IsNullOrEmpty(target) || target == ResourceStrings.fqv(-1226105013))
        {
            lock (sync)
            {
                if (!commands.TryGetValue(command, out handler))
                {
                    LocalLogger.Warn(ResourceStrings.fqv(-1226105396), ResourceStrings.fqv(-1226108890) + command);
                    return;
                }
            }

            GetDispatcher()(() => handler(pid));
            return;
        }

        LocalLogger.Info(ResourceStrings.fqv(-1226105396), ResourceStrings.fqv(-1226108857) + target + ResourceStrings.fqv(-1226108828) + command);
    }

    /// <summary>
    /// Returns when there is no command client. ReminderTiming decides from ToolbarInitialized, the
    /// last attempt time, now and the 15-second interval whether to try again.
    /// </summary>
    void ScheduleToolbarInit(CdrInstance instance)
    {
        PipeMessageClient client = instance.CommandClient;
        if (client == null)
            return;
        DateTime now = DateTime.UtcNow;
        if (!ReminderTiming.IsIntervalElapsed(instance.ToolbarInitialized, instance.LastToolbarInitAt, now, ToolbarRetryInterval))
            return;

        // The attempt time is recorded before the background send begins, so the gate already sees
        // it while that send is still in flight.
        instance.LastToolbarInitAt = now;
        // Runs on a thread-pool task so that the request, which can wait up to 10 s, does not
        // block the event thread. ToolbarInitialized is set only after a successful send.
        Task.Run(() =>
                    {
                        if (!SendToolbarConfig(instance, client))
                            return;
                        instance.ToolbarInitialized = true;
                        LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226106895), instance.Pid));
                    });
    }

    /// <summary>
    /// Chooses the file and resource names by whether FileNaming.IsAdult holds for the major
    /// version, resolves two paths and builds the default ToolbarConfig. It sends that config as a
    /// request with a 10000 ms timeout. Returns true only on success; otherwise it logs the
    /// response's error field, or fallback text when the field is absent, and any exception also
    /// yields false.
    /// </summary>
    bool SendToolbarConfig(CdrInstance instance, PipeMessageClient client)
    {
        bool useNewLayout;
        try
        {
            useNewLayout = FileNaming.IsAdult(instance.CdrVersionMajor);
            string firstPath = ResolveResourceFile(instance.InstallRoot, useNewLayout ? ResourceStrings.fqv(-1226108539) : ResourceStrings.fqv(-1226108521), useNewLayout ? ResourceStrings.fqv(-1226108469) : ResourceStrings.fqv(-1226108493));
            string secondPath = ResolveResourceFile(instance.InstallRoot, useNewLayout ? ResourceStrings.fqv(-1226108651) : ResourceStrings.fqv(-1226108445), useNewLayout ? ResourceStrings.fqv(-1226108593) : ResourceStrings.fqv(-1226108665));
            // The serialize-then-parse round trip turns the config into a JObject and, through
            // NullValueHandling.Ignore, leaves null properties out of what is sent.
            JObject config = JObject.Parse(JsonConvert.SerializeObject(ToolbarConfig.CreateDefault(firstPath, secondPath), new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226108265), instance.Pid));
            if (client.SendRequest(ResourceStrings.fqv(-1226108247), config, out var response, 10000))
            {
                LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226108202), instance.Pid));
                return true;
            }

            string error = response?.Value<string>(ResourceStrings.fqv(-1226164395)) ?? ResourceStrings.fqv(-1226110927);
            LocalLogger.Warn(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226108177), instance.Pid, error));
            return false;
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226108292), instance.Pid, ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Prefers an existing file under installRoot. Failing that, it copies the named application
    /// resource into a fixed subfolder of the temp directory, under a name built from fileName and
    /// the content hash. Returns an empty string when neither source exists or an error occurs.
    /// </summary>
    static string ResolveResourceFile(string installRoot, string fileName, string resourceName)
    {
        if (!string.IsNullOrEmpty(installRoot))
        {
            string localPath = Path.Combine(installRoot, fileName);
            if (File.Exists(localPath))
                return localPath;
        }

        try
        {
            StreamResourceInfo resource = Application.GetResourceStream(new Uri(ResourceStrings.fqv(-1226108018) + resourceName));
            if (resource != null)
            {
                string directory = Path.Combine(Path.GetTempPath(), ResourceStrings.fqv(-1226124671), ResourceStrings.fqv(-1226107983));
                Directory.CreateDirectory(directory);
                byte[] content;
                using (MemoryStream buffer = new MemoryStream())
                {
                    resource.Stream.CopyTo(buffer);
                    content = buffer.ToArray();
                }

                // Naming by content hash keeps different contents under the same fileName from
                // colliding and lets unchanged content reuse an earlier extraction.
                string extractedPath = Path.Combine(directory, FileNaming.BuildHashedFileName(fileName, content));
                // A file that already has the hashed name is not rewritten. An IOException while
                // writing is ignored and the path is still returned.
                if (!File.Exists(extractedPath))
                    try
                    {
                        File.WriteAllBytes(extractedPath, content);
                    }
                    catch (IOException)
                    {
                    }

                LocalLogger.Info(ResourceStrings.fqv(-1226105396), ResourceStrings.fqv(-1226107995) + extractedPath);
                return extractedPath;
            }

            LocalLogger.Warn(ResourceStrings.fqv(-1226105396), ResourceStrings.fqv(-1226107950) + resourceName);
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226105396), ResourceStrings.fqv(-1226107924) + resourceName + ResourceStrings.fqv(-1226174468) + ex.Message);
        }

        return string.Empty;
    }

    /// <summary>
    /// Invoked from the listener with a PID. If the process has exited, the entry is removed and
    /// shut down. If the process is still alive, the entry is only marked Disconnected (logged
    /// once) and kept, so MarkReconnected or a later event can restore it.
    /// </summary>
    internal void DisconnectInstance(int pid)
    {
        CdrInstance removed = null;
        lock (sync)
        {
            if (instances.TryGetValue(pid, out var instance))
            {
                if (IsProcessAlive(pid) == false)
                {
                    LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226108146), pid));
                    removed = TakeInstance(pid);
                }
                else if (instance.State != ConnectionState.Disconnected)
                {
                    instance.State = ConnectionState.Disconnected;
                    LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226108080), pid) + ResourceStrings.fqv(-1226107681));
                }
            }
        }

        // Shutdown runs outside the lock because it disposes pipes and calls the dispatcher.
        if (removed != null)
            ShutdownInstance(removed);
    }

    /// <summary>
    /// Any failure, such as a PID that no longer exists or denied access, counts as not alive.
    /// </summary>
    static bool IsProcessAlive(int pid)
    {
        try
        {
            using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(pid))
                return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True only when a handle was recorded and IsWindow no longer recognizes it; a zero handle
    /// never counts. Callers treat true as a closed window and stop the instance.
    /// </summary>
    internal static bool HasLiveWindow(CdrInstance instance)
    {
        if (instance.Hwnd == IntPtr.Zero)
            return false;

        return !IsWindow(instance.Hwnd);
    }

    /// <summary>
    /// Stops the instance when its process is alive and HasLiveWindow returns true. Unknown PIDs
    /// and exited processes are ignored here and left to the monitor.
    /// </summary>
    public void CheckInstanceWindow(int pid)
    {
        CdrInstance instance;
        lock (sync)
        {
            if (instances.TryGetValue(pid, out instance) == false)
                return;
        }

        if (IsProcessAlive(pid) == false)
            return;

        if (HasLiveWindow(instance) == false)
            return;

        LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226107707), pid));
        StopInstance(pid);
    }

    /// <summary>
    /// The caller must already have removed the instance from instances. Sets Shutdown, disposes
    /// both pipes, removes the instance from Instances through the dispatcher and raises
    /// instanceRemoved.
    /// </summary>
    void ShutdownInstance(CdrInstance instance)
    {
        instance.State = ConnectionState.Shutdown;
        instance.CommandClient?.Dispose();
        instance.EventListener?.Dispose();
        GetDispatcher()(() => instanceList.Remove(instance));
        try
        {
            instanceRemoved?.Invoke(instance);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Because TakeInstance runs under the lock, only one of several concurrent callers (listener
    /// close, monitor tick, window check) gets the instance, so shutdown happens once.
    /// </summary>
    public void StopInstance(int pid)
    {
        CdrInstance instance;
        lock (sync)
        {
            instance = TakeInstance(pid);
        }

        if (instance == null)
            return;

        ShutdownInstance(instance);
        LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226107500), pid));
    }

    /// <summary>
    /// Linear scan of the latest snapshot without locking, so the result reflects the most recent
    /// RefreshSnapshot.
    /// </summary>
    public CdrInstance FindInstance(int pid)
    {
        CdrInstance[] current = snapshot;
        for (int i = 0; i < current.Length; i++)
            if (current[i].Pid == pid)
                return current[i];

        return null;
    }
    public CdrInstance[] GetInstanceSnapshot() => snapshot;
    /// <summary>
    /// Returns the newest count entries in oldest-first order. For example, with 500 buffered and
    /// count 20, skip is 480. A count larger than the buffer returns every entry, and zero or a
    /// negative count returns an empty array.
    /// </summary>
    public ProcessLogEntry[] GetRecentEvents(int count)
    {
        lock (sync)
        {
            int skip = Math.Max(0, recentEvents.Count - count);
            return recentEvents.Skip(skip).ToArray();
        }
    }

    /// <summary>
    /// Clears the buffer under the lock, then clears the UI log through the dispatcher, outside the
    /// lock.
    /// </summary>
    public void ClearRecentEvents()
    {
        lock (sync)
            recentEvents.Clear();
        GetDispatcher()(() => GetEventLog().Clear());
    }

    /// <summary>
    /// Non-positive PIDs are rejected before any lookup. Any exception during the lookup yields
    /// false.
    /// </summary>
    public static bool IsTargetProcess(int pid)
    {
        if (pid <= 0)
            return false;

        try
        {
            using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(pid))
            {
                string processName = process.ProcessName;
                foreach (string name in ProcessNames)
                    if (string.Equals(processName, name, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Rejects PIDs that are already registered, then pings the pipe whose name is derived from the
    /// PID. True means the ping succeeded and a pending start was recorded, not that the process
    /// has registered.
    /// </summary>
    public bool StartTrackingProcess(int pid)
    {
        if (pid <= 0)
            return false;

        lock (sync)
        {
            if (instances.ContainsKey(pid))
                return false;
        }

        return TryBeginTracking(pid, string.Format(ResourceStrings.fqv(-1226107472), pid));
    }

    /// <summary>
    /// Enumerates processes for each configured name, skipping those that have exited or are
    /// already registered. Each remaining PID is pinged on its own thread-pool task, so slow pipes
    /// do not hold up the scan. A failure for one process is logged and the scan continues.
    /// </summary>
    public void ScanProcesses()
    {
        foreach (string name in ProcessNames)
        {
            System.Diagnostics.Process[] processes;
            try
            {
                processes = System.Diagnostics.Process.GetProcessesByName(name);
            }
            catch
            {
                continue;
            }

            foreach (System.Diagnostics.Process process in processes)
            {
                int pid = process.Id;
                try
                {
                    if (process.HasExited)
                        continue;

                    lock (sync)
                    {
                        if (instances.ContainsKey(pid))
                        {
                            LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226107426), pid));
                            // Leaving with continue from inside the lock still releases it,
                            // because lock expands to try/finally.
                            continue;
                        }
                    }

                    string pipeName = string.Format(ResourceStrings.fqv(-1226107472), pid);
                    LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226107417), pid));
                    Task.Run(() =>
                                {
                                    if (TryBeginTracking(pid, pipeName))
                                        LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226105574), pid));
                                    else
                                        LocalLogger.Warn(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226105564), pid) + ResourceStrings.fqv(-1226105197));
                                });
                }
                catch (Exception ex)
                {
                    LocalLogger.Warn(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226107544), pid, ex.Message));
                }
            }
        }
    }

    /// <summary>
    /// Only a PID whose pipe answers the ping gets a PendingStart. An existing entry for the same
    /// PID is overwritten, which resets its start time and warned flag.
    /// </summary>
    bool TryBeginTracking(int pid, string pipeName)
    {
        if (TryPingPipe(pid, pipeName, 10000) == false)
            return false;

        StartMonitor();
        lock (sync)
            pendingStarts[pid] = new PendingStart { startedAt = DateTime.Now, warned = false };
        return true;
    }

    /// <summary>
    /// Connects to the pipe named by pipePrefix plus a fixed suffix, waiting up to 3000 ms, and
    /// switches it to message mode. It writes a fixed request and reads one reply of up to 4096
    /// bytes. Returns true only when the reply's JSON field equals the expected value. Exceptions
    /// are logged and yield false, and the pipe is disposed in every case.
    /// </summary>
    internal static bool TryPingPipe(int pid, string pipePrefix, int timeoutMs)
    {
        string pipeName = pipePrefix + ResourceStrings.fqv(-1226107261);
        NamedPipeClientStream pipe = null;
        try
        {
            pipe = new NamedPipeClientStream(ResourceStrings.fqv(-1226098454), pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(3000);
            pipe.ReadMode = PipeTransmissionMode.Message;
            // The write and the read share one deadline, so a timeoutMs of 10000 bounds both steps
            // together rather than each one.
            int deadline = Environment.TickCount + timeoutMs;
            byte[] request = Encoding.UTF8.GetBytes(ResourceStrings.fqv(-1226107209));
            if (PipeIo.WritePipeBytes(pipe, request, request.Length, deadline) == false)
                return false;

            pipe.Flush();
            byte[] buffer = new byte[4096];
            int read;
            if (PipeIo.TryReadPipeBytes(pipe, buffer, buffer.Length, deadline, out read) != PipeIo.PipeIoResult.Success)
                return false;

            // Trailing CR and LF are trimmed before parsing, so a newline-terminated reply still
            // parses.
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, read).TrimEnd('\r', '\n')).Value<string>(ResourceStrings.fqv(-1226105028)) == ResourceStrings.fqv(-1226107182);
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226107191), pid, ex.Message));
            return false;
        }
        finally
        {
            try
            {
                pipe?.Dispose();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Only Disconnected instances are promoted here; Registered ones wait for their first event.
    /// </summary>
    void MarkReconnected(int pid)
    {
        lock (sync)
        {
            if (instances.TryGetValue(pid, out var instance) && instance.State == ConnectionState.Disconnected)
            {
                instance.State = ConnectionState.Connected;
                LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226107365), pid));
            }
        }
    }

    /// <summary>
    /// When the event pipe closes, the instance is removed entirely, whether or not its process is
    /// still alive.
    /// </summary>
    void HandleClosed(int pid)
    {
        LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226106990), pid));
        StopInstance(pid);
    }

    /// <summary>
    /// Double-checked start: an unlocked fast check, then a recheck under the lock so that only one
    /// timer is created. The timer first fires after 5000 ms and then every 5000 ms.
    /// </summary>
    void StartMonitor()
    {
        if (monitorRunning)
            return;

        lock (sync)
        {
            if (monitorRunning)
                return;

            monitorRunning = true;
            monitorTimer = new Timer(OnMonitorTick, null, 5000, 5000);
            LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226106913), 5000));
        }
    }

    /// <summary>
    /// Runs on the timer thread. Under the lock it sorts each instance into dead process, closed
    /// window, or Connected and silent past 90 s, and it ages pendingStarts through UpdatePrompter.
    /// Stops and probes happen after the lock is released, because StopInstance takes the lock and
    /// probing pings a pipe.
    /// </summary>
    void CheckInstances()
    {
        List<int> deadPids = null;
        List<CdrInstance> staleInstances = null;
        List<CdrInstance> closedWindows = null;
        DateTime now = DateTime.Now;
        lock (sync)
        {
            foreach (KeyValuePair<int, CdrInstance> pair in instances)
            {
                int pid = pair.Key;
                CdrInstance instance = pair.Value;
                if (IsProcessAlive(pid) == false)
                {
                    if (deadPids == null)
                        deadPids = new List<int>();

                    deadPids.Add(pid);
                    continue;
                }

                if (HasLiveWindow(instance))
                {
                    if (closedWindows == null)
                        closedWindows = new List<CdrInstance>();

                    closedWindows.Add(instance);
                    continue;
                }

                // Registered and Disconnected instances are skipped by the silence check.
                if (instance.State != ConnectionState.Connected)
                    continue;

                // Instances that have not received any event yet are never treated as stale.
                DateTime? lastEventAt = instance.LastEventAt;
                if (lastEventAt.HasValue == false)
                    continue;

                // For example, with the last event at 10:00:00, a tick at 10:01:35 sees 95 s of
                // silence and probes, while a tick at exactly 10:01:30 (90 s) does not.
                TimeSpan silence = now - lastEventAt.Value;
                if (silence <= StaleEventTimeout)
                    continue;

                LocalLogger.Warn(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226106897), pid, silence.TotalSeconds));
                if (staleInstances == null)
                    staleInstances = new List<CdrInstance>();

                staleInstances.Add(instance);
            }

            if (pendingStarts.Count > 0)
            {
                List<int> finished = null;
                // Iterates over a copy of the keys because the Warn case writes back into
                // pendingStarts, which would invalidate an enumerator over the dictionary itself.
                foreach (int pid in new List<int>(pendingStarts.Keys))
                {
                    PendingStart pending = pendingStarts[pid];
                    PingResult result = UpdatePrompter.ResolveUpdateAction(IsProcessAlive(pid), instances.ContainsKey(pid), (now - pending.startedAt).TotalSeconds, pending.warned);
                    switch (result)
                    {
                        // Idle entries are removed after the loop; any result other than Idle or
                        // Warn leaves the entry unchanged.
                        case PingResult.Idle:
                            if (finished == null)
                                finished = new List<int>();

                            finished.Add(pid);
                            break;
                        case PingResult.Warn:
                            // PendingStart is a struct, so the modified copy has to be stored back
                            // into the dictionary.
                            pending.warned = true;
                            pendingStarts[pid] = pending;
                            unregisteredWarnings++;
                            LocalLogger.Warn(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226107086), pid) + string.Format(ResourceStrings.fqv(-1226107027), 60, unregisteredWarnings));
                            break;
                        default:
                            break;
                    }
                }

                if (finished != null)
                    foreach (int pid in finished)
                        pendingStarts.Remove(pid);
            }
        }

        if (deadPids != null && deadPids.Count > 0)
            foreach (int pid in deadPids)
            {
                LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226086252), pid));
                StopInstance(pid);
            }

        if (closedWindows != null && closedWindows.Count > 0)
            foreach (CdrInstance instance in closedWindows)
            {
                LocalLogger.Info(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226086180), instance.Pid));
                StopInstance(instance.Pid);
            }

        if (staleInstances != null && staleInstances.Count > 0)
            foreach (CdrInstance instance in staleInstances)
                ProbeStaleInstance(instance);
    }

    /// <summary>
    /// A successful ping resets LastEventAt to now, so the instance is not probed again for another
    /// 90 s, and its state stays Connected. A failed or missing client marks it Disconnected but
    /// keeps the entry. Exceptions are only logged.
    /// </summary>
    void ProbeStaleInstance(CdrInstance instance)
    {
        try
        {
            if (instance.CommandClient?.Ping() ?? false)
            {
                lock (sync)
                    instance.LastEventAt = DateTime.Now;
                LocalLogger.Warn(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226086335), instance.Pid) + ResourceStrings.fqv(-1226085982));
            }
            else
            {
                lock (sync)
                    instance.State = ConnectionState.Disconnected;
                LocalLogger.Warn(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226085911), instance.Pid));
            }
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226105396), string.Format(ResourceStrings.fqv(-1226085730), instance.Pid, ex.Message));
        }
    }

    /// <summary>
    /// Disposes the timer and clears the running flag under the lock, so a later StartMonitor
    /// creates a fresh timer.
    /// </summary>
    void StopMonitor()
    {
        lock (sync)
        {
            if (monitorRunning == false)
                return;

            monitorRunning = false;
            monitorTimer?.Dispose();
            monitorTimer = null;
            LocalLogger.Info(ResourceStrings.fqv(-1226105396), ResourceStrings.fqv(-1226085713));
        }
    }

    /// <summary>
    /// Disposes the tracker and stops the timer, then empties instances and the snapshot under the
    /// lock. It disposes each instance's pipes outside the lock and finally clears both UI
    /// collections. Unlike StopInstance, it neither sets Shutdown nor raises instanceRemoved.
    /// </summary>
    public void Dispose()
    {
        GetMonitor().Dispose();
        StopMonitor();
        CdrInstance[] remaining;
        lock (sync)
        {
            remaining = instances.Values.ToArray();
            instances.Clear();
            RefreshSnapshot();
        }

        foreach (CdrInstance instance in remaining)
        {
            instance.CommandClient?.Dispose();
            instance.EventListener?.Dispose();
        }

        GetDispatcher()(() => {
                                    Instances.Clear();
                                    GetEventLog().Clear();
                                });
    }

    /// <summary>
    /// Timer callback on a thread-pool thread; the state argument is not used.
    /// </summary>
    void OnMonitorTick(object state)
    {
        CheckInstances();
    }

    /// <summary>
    /// Mutable value type held by value in pendingStarts, which is why CheckInstances writes it
    /// back after a change.
    /// </summary>
    struct PendingStart
    {
        public DateTime startedAt;
        public bool warned;
    }
}
