/*
 * Backs one row of a file list for conversion. The constructor records the path, a size label and
 * the initial state, then starts a background read of the file's thumbnail and version. Those
 * results are handed to the UI thread before any property changes and before handlers added
 * through AddChangedHandler run. Conversion code then drives the row with the Set…State methods,
 * each writing a state text, colour and detail together. SetIsNoConvert overlays fixed display
 * values without touching that state.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using DrareriaCdrConvert.Convert;
using Prism.Mvvm;
using SilverUtil.Models;

internal sealed class CdrFileItemViewModel : BindableBase {
    private string filePath; private string fileName; private string sizeText; private ImageSource thumbnail; private string versionText = string.Empty; private int? sourceVersionCode; private Action changed;
    private bool isNoConvert; private string stateText; private string stateColor; private string detail;
    public CdrFileItemViewModel(string path) {
        FilePath = path; FileName = System.IO.Path.GetFileName(path);
        // Below 1 MiB the size is whole kibibytes by integer division, so 5,000 bytes gives 4.
        // From 1 MiB up it is mebibytes as a double with a resource format, so 3,145,728 bytes
        // formats 3.0. A missing or unreadable file gets a fallback text instead of throwing.
        try { long length = new System.IO.FileInfo(path).Length; SizeText = length < 1024 * 1024 ? (length / 1024).ToString() + ResourceStrings.fqv(-1226137273) : (length / 1024.0 / 1024.0).ToString(ResourceStrings.fqv(-1226137253)) + ResourceStrings.fqv(-1226137263); } catch (Exception) { SizeText = ResourceStrings.fqv(-1226174497); }
        StateText = ResourceStrings.fqv(-1226074365); StateColor = ResourceStrings.fqv(-1226074314);
        LoadFileInfo();
    }
    public string FilePath { get { return filePath; } private set { filePath = value; } }
    public string FileName { get { return fileName; } private set { fileName = value; } }
    public string SizeText { get { return sizeText; } private set { sizeText = value; } }
    public ImageSource Thumbnail { get { return thumbnail; } private set { SetProperty(ref thumbnail, value); } }
    public string VersionText { get { return versionText; } private set { SetProperty(ref versionText, value); } }
    public int? SourceVersionCode { get { return sourceVersionCode; } private set { SetProperty(ref sourceVersionCode, value); } }
    /// <summary>
    /// The combined delegate is stored only if no other thread replaced the field since it was
    /// read; otherwise the loop rereads and retries. The remove method uses the same pattern.
    /// </summary>
    public void AddChangedHandler(Action handler) { for (;;) { Action current = changed; Action combined = (Action)Delegate.Combine(current, handler); if (Interlocked.CompareExchange(ref changed, combined, current) == current) { break; } } }
    public void RemoveChangedHandler(Action handler) { for (;;) { Action current = changed; Action remaining = (Action)Delegate.Remove(current, handler); if (Interlocked.CompareExchange(ref changed, remaining, current) == current) { break; } } }
    public bool IsNoConvert { get { return isNoConvert; } }
    /// <summary>
    /// Only a real change raises the four extra notifications, so bindings on the computed display
    /// properties reread. The first name is also the one the StateText setter raises.
    /// </summary>
    internal void SetIsNoConvert(bool value) { if (SetProperty(ref isNoConvert, value, nameof(IsNoConvert))) { RaisePropertyChanged(ResourceStrings.fqv(-1226130434)); RaisePropertyChanged(ResourceStrings.fqv(-1226053477)); RaisePropertyChanged(ResourceStrings.fqv(-1226053495)); RaisePropertyChanged(ResourceStrings.fqv(-1226053447)); } }
    /// <summary>
    /// While the row is marked no-convert, this property and the three below return fixed resource
    /// values, masking whatever state the Set…State methods wrote.
    /// </summary>
    public string StatusText { get { if (!isNoConvert) { return StateText; } return ResourceStrings.fqv(-1226053462); } }
    public string StatusColor { get { if (!isNoConvert) { return StateColor; } return ResourceStrings.fqv(-1226053413); } }
    public string NameColor { get { if (!isNoConvert) { return ResourceStrings.fqv(-1226053427); } return ResourceStrings.fqv(-1226053377); } }
    public string RowColor { get { if (!isNoConvert) { return ResourceStrings.fqv(-1226053391); } return ResourceStrings.fqv(-1226053601); } }
    /// <summary>
    /// Runs on a thread-pool thread, so it must not set bound properties here. Any read failure is
    /// swallowed and leaves the initial thumbnail and version in place.
    /// </summary>
    private void LoadFileInfo() { System.Threading.Tasks.Task.Run(() => {
        ImageSource loadedThumbnail = null; string versionName = null; int? versionCode = null;
        try {
            CdrFileInfo info = CdrFileInfoUtil.GetCdrFileInfo(FilePath);
            if (info != null) {
                loadedThumbnail = info.thumbnail;
                if (info.CdrVer != null) {
                    versionName = info.CdrVer.CdrVersionName;
                    int parsed;
                    // The numeric code is set only when the version string parses as an integer,
                    // e.g. "24" gives 24. A non-numeric string leaves the code null while the name
                    // can still be shown.
                    if (int.TryParse(info.CdrVer.CdrVersionStr, out parsed)) { versionCode = parsed; }
                }
            }
            // Freezing lets the UI thread use an image built on this worker thread.
            if (loadedThumbnail != null && loadedThumbnail.CanFreeze) { loadedThumbnail.Freeze(); }
        } catch (Exception) { }
        // When nothing was learned, there is no UI work and subscribers are not notified.
        if (loadedThumbnail == null && versionName == null && versionCode == null) { return; }
        // Invoke blocks this worker until the UI thread has applied the values; with no running
        // application the results are dropped. Name and code overwrite only when found, and
        // subscribers run after all properties are set.
        System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current == null ? null : System.Windows.Application.Current.Dispatcher; if (dispatcher != null) { dispatcher.Invoke(new Action(() => { Thumbnail = loadedThumbnail; if (versionName != null) { VersionText = versionName; } if (versionCode != null) { SourceVersionCode = versionCode; } changed?.Invoke(); })); }
    }); }
    public string StateText { get { return stateText; } private set { if (SetProperty(ref stateText, value)) { RaisePropertyChanged(ResourceStrings.fqv(-1226130434)); } } }
    public string StateColor { get { return stateColor; } private set { if (SetProperty(ref stateColor, value)) { RaisePropertyChanged(ResourceStrings.fqv(-1226053477)); } } }
    public string Detail { get { return detail; } private set { SetProperty(ref detail, value); } }
    public void ResetState() { StateText = ResourceStrings.fqv(-1226074365); StateColor = ResourceStrings.fqv(-1226074314); Detail = null; }
    public void SetQueuedState() { StateText = ResourceStrings.fqv(-1226053597); StateColor = ResourceStrings.fqv(-1226053546); Detail = null; }
    public void SetSucceededState(ConvertResult result) { StateText = ResourceStrings.fqv(-1226161617); StateColor = ResourceStrings.fqv(-1226155200); Detail = result.DstPath; }
    public void SetFailedState(ConvertResult result) { StateText = ResourceStrings.fqv(-1226053560); StateColor = ResourceStrings.fqv(-1226155164); Detail = result.Message; }
    public void SetCancelledState() { StateText = ResourceStrings.fqv(-1226148846); StateColor = ResourceStrings.fqv(-1226053509); Detail = ResourceStrings.fqv(-1226053523); }
    /// <summary>
    /// Busy and NotLicensed share the failure colour with SetFailedState; every other kind gets its
    /// own text and colour.
    /// </summary>
    public void SetRefusedState(ConvertResult result) {
        if (result.Kind == RefusalKind.Busy) { StateText = ResourceStrings.fqv(-1226053236); StateColor = ResourceStrings.fqv(-1226155164); }
        else if (result.Kind == RefusalKind.NotLicensed) { StateText = ResourceStrings.fqv(-1226053187); StateColor = ResourceStrings.fqv(-1226155164); }
        else { StateText = ResourceStrings.fqv(-1226092844); StateColor = ResourceStrings.fqv(-1226053204); }
        Detail = result.Message;
    }
    /// <summary>
    /// Only rows still showing the queued or initial text move to a new state with the cancelled
    /// colour, so finished rows keep their result. The test compares display text.
    /// </summary>
    public void ResetIfIdle() { if (StateText == ResourceStrings.fqv(-1226053597) || StateText == ResourceStrings.fqv(-1226074365)) { StateText = ResourceStrings.fqv(-1226053154); StateColor = ResourceStrings.fqv(-1226053509); Detail = null; } }
}
/// <summary>
/// Plain storage for a display name, source path and optional version code, with no validation or
/// change notification.
/// </summary>
internal sealed class FileDetailsHolder {
    private string displayName;
    private string sourcePath;
    private int? versionCode;
    public string GetDisplayName() { return displayName; }
    public void SetDisplayName(string value) { displayName = value; }
    public string GetSourcePath() { return sourcePath; }
    public void SetSourcePath(string value) { sourcePath = value; }
    public int? GetVersionCode() { return versionCode; }
    public void SetVersionCode(int? value) { versionCode = value; }
}
