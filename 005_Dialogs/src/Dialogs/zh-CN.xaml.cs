/*
 * Declares shared enums, interfaces and delegates with no logic of their own. Most sit in the
 * global namespace and a few sit inside Dialogs. SystemSettingsView uses MessageLevel for every
 * toast it shows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

/// <summary>
/// Button sets a dialog can present, from a single OK up to an install-module action.
/// </summary>
public enum DialogAction
{
    OK,
    OKCancel,
    YesNo,
    ViewDetail,
    InstallModule
}

internal enum ModuleStatus
{
    Usable,
    NotUsable
}

internal static partial class InstallerLaunch
{
    /// <summary>
    /// Outcome of trying to start an installer, separating a missing installer and a refused
    /// elevation from other failures.
    /// </summary>
    public enum LaunchResult
    {
        Started,
        InstallerMissing,
        ElevationDenied,
        Failed
    }
}

public enum MessageKind
{
    Info,
    Warning,
    Error,
    Question
}

internal interface IInstallRunner
{
    /// <summary>
    /// Reports progress text, label lists and completion through separate callbacks, and takes a
    /// CancellationToken alongside the separate Cancel method.
    /// </summary>
    Task StartInstall(string code, SearchQuery query, Action<string> onProgress, Action<IReadOnlyList<LabelHolder>> onLabels, Action onCompleted, CancellationToken cancellationToken);
    void Cancel();
}

internal delegate void StatusChangedHandler(object sender, WindowEventArgs e);

internal interface IScope : IDisposable
{
    void Start();
    void Finish();
}

internal interface IEventSource
{
    void Subscribe(EventHandler handler);
    void Unsubscribe(EventHandler handler);
    void Reset();
}

/// <summary>
/// Holds the signed-in session. It can be restored from a token and profile, loaded from bytes,
/// cleared or snapshotted, and SignIn takes a callback that loads the profile.
/// </summary>
internal interface ISessionManager
{
    event EventHandler SessionChanged;
    bool HasActiveSession { get; }
    UserProfile GetCredentials();
    string AccessToken { get; }
    void RestoreSession(string token, UserProfile profile);
    void LoadSession(byte[] data);
    void ClearSession();
    LordaFen.Bridge.UserSessionSnapshot CreateSnapshot();
    Task<bool> SignIn(string account, string password, string code, int? timeout, Func<string, Task<UserProfile>> loadProfile);
}

internal delegate void ResultHandler(object sender, PreviewSettingsEventArgs e);

internal interface IStateProvider
{
    bool IsReady();
    object GetState();
    void ClearState();
}

internal interface IRefreshable
{
    void Refresh();
}

/// <summary>
/// One line in an allocation list, with read-only balance, creation time and flags, plus a
/// selection state and amount that can be changed.
/// </summary>
internal interface IAllocationLine
{
    decimal Balance { get; }
    DateTime CreatedAt { get; }
    bool IsSourceOrder { get; }
    bool CanToggle { get; }
    bool IsSelected { get; set; }
    decimal AllocatedAmount { get; set; }
}

internal interface IStateHost
{
    IStateProvider GetStateProvider();
}

/// <summary>
/// Connection to another process, identified by Pid, with connect, send, reply, notify and flush
/// operations.
/// </summary>
internal interface IPipeClient : IDisposable
{
    int Pid { get; }
    void Connect();
    void Disconnect();
    void Close();
    void SendMessage(string message);
    bool Register(IntPtr handle);
    void Flush();
    void Notify(string message);
    void Reply(string message);
}

internal interface ITextCodec
{
    string Encode(string text);
    string Decode(string text);
}

internal interface ITextReader
{
    Task<string> ReadTextAsync(string path, bool refresh);
    void Reset();
}

internal interface IJsonProcessor
{
    bool TryProcess(string name, JObject input, out JObject result);
}

internal interface IAsyncLoader
{
    Task<ParseOutcome> LoadAsync();
    Task<ParseOutcome> LoadAsync(string path);
}

namespace Dialogs
{
    /// <summary>
    /// Lifecycle states of an installable item, including separate states for an available update
    /// and a pending update.
    /// </summary>
    internal enum InstallState
    {
        NotInstalled,
        Installing,
        Installed,
        UpdateAvailable,
        UpdatePending,
        Error
    }

    public enum ImageSourceKind
    {
        Thumbnail,
        Loading,
        Svg,
        Png,
        Degraded,
        Failed
    }

    internal enum ConnectionState
    {
        Registered,
        Connected,
        Disconnected,
        Shutdown
    }

    /// <summary>
    /// Severity passed to SystemSettingsView.ShowToast. A saved hotkey reports Success, a rejected
    /// key reports Warning and a failed install reports Error.
    /// </summary>
    public enum MessageLevel
    {
        Info,
        Success,
        Warning,
        Error
    }
}
