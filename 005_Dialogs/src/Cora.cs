/*
 * Adapts a CDR service connection to ICdrTarget operations: batch image import, reading the
 * current selection, and exporting the selection as an image. Each operation first resolves a
 * service through TryGetService, either from a fixed ICdrService or from the CdrInstance returned
 * by a provider delegate. Every failure becomes a CdrTaskResult with an outcome, and most failures
 * also log a warning. CdrInstance is the bindable record of one connected process, and
 * TryGetService reads its State, CdrService and Pid. The file also holds small result and error
 * holders, file helpers, and ToolboxServices, which bundles injected services and exposes them
 * through getters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Prism.Mvvm;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using DrareriaShared.UI.Services;
using global::BrareRia.Common;
using LordaFen.Services;
using SilverUtil.Logging;

internal sealed partial class CdrTargetAdapter : ICdrTarget
{
    /// <summary>
    /// Used only when cdrService is null. It is invoked on every operation, so each call sees the
    /// instance current at that moment rather than one captured at construction.
    /// </summary>
    private readonly Func<CdrInstance> instanceProvider;
    /// <summary>
    /// When set, this takes priority over instanceProvider in TryGetService.
    /// </summary>
    private readonly ICdrService cdrService;

    public CdrTargetAdapter(Func<CdrInstance> instanceProvider)
    {
        this.instanceProvider = instanceProvider;
    }

    /// <summary>
    /// Each constructor sets just one of the two sources, and the other field stays null.
    /// </summary>
    public CdrTargetAdapter(ICdrService cdrService)
    {
        this.cdrService = cdrService;
    }

    /// <summary>
    /// Imports the placements in list order inside one service batch. The loop decides whether a
    /// mid-list failure maps to Failed or Partial.
    /// </summary>
    public CdrTaskResult ImportImages(IReadOnlyList<CdrImagePlacement> placements)
    {
        // A null or empty list is rejected before any service lookup or batch starts.
        if (placements == null || placements.Count == 0)
        {
            return CdrTaskResult.Fail(CdrTaskOutcome.Rejected, ResourceStrings.fqv(-1226094035));
        }
        ICdrService service;
        // Lookup failures are passed back unchanged, before any batch begins.
        CdrTaskResult failure = TryGetService(ResourceStrings.fqv(-1226093996), out service);
        if (failure != null)
        {
            return failure;
        }
        // BeginCdrBatch is called before the try block, so when it returns false, no EndCdrBatch
        // call follows.
        if (!service.BeginCdrBatch(ResourceStrings.fqv(-1226093679), true))
        {
            LocalLogger.Warn(ResourceStrings.fqv(-1226093638), ResourceStrings.fqv(-1226093654), string.Empty, 0);
            return CdrTaskResult.Fail(CdrTaskOutcome.Rejected, ResourceStrings.fqv(-1226093585));
        }
        try
        {
            for (int i = 0; i < placements.Count; i++)
            {
                CdrImagePlacement placement = placements[i];
                // Builds a fresh context per placement: size in millimetres, and the placement's
                // AlignX/AlignY as Left/Bottom, with IsPositionSet marked true.
                CdrImportContext context = new CdrImportContext
                {
                    Width = placement.WidthMm,
                    Height = placement.HeightMm,
                    ScaleMode = ResourceStrings.fqv(-1226112546),
                    Left = placement.AlignX,
                    Bottom = placement.AlignY,
                    IsPositionSet = true,
                    PositionOrigin = ResourceStrings.fqv(-1226093772)
                };
                // Import stops at the first failing file, and later files aren't attempted. Index
                // i equals the number already imported. With 3 placements and the third failing, i
                // is 2: two files are in and the result is Partial. A failure on the first
                // file gives Failed. The log shows i + 1 as a 1-based position.
                if (!service.ImportFile(placement.FilePath, context))
                {
                    LocalLogger.Warn(ResourceStrings.fqv(-1226093638), ResourceStrings.fqv(-1226093790) + (i + 1).ToString() + ResourceStrings.fqv(-1226142187) + placements.Count.ToString() + ResourceStrings.fqv(-1226093747) + placement.DisplayName, string.Empty, 0);
                    return CdrTaskResult.Fail(i == 0 ? CdrTaskOutcome.Failed : CdrTaskOutcome.Partial, ImportBatchText.StoppedAt(i, placements.Count, placement.DisplayName));
                }
            }
            // Reached only when every placement imported.
            LocalLogger.Info(ResourceStrings.fqv(-1226093638), ResourceStrings.fqv(-1226093702) + placements.Count.ToString() + ResourceStrings.fqv(-1226093715), string.Empty, 0);
            return CdrTaskResult.Success();
        }
        finally
        {
            // Runs on every exit after a successful begin, including the early Partial/Failed
            // return and any exception thrown by ImportFile. A false result is only logged and
            // never changes the returned outcome.
            if (!service.EndCdrBatch())
            {
                LocalLogger.Warn(ResourceStrings.fqv(-1226093638), ResourceStrings.fqv(-1226093414), string.Empty, 0);
            }
        }
    }

    public CdrTaskResult GrabSelection(out CdrShapeInfo[] shapes)
    {
        // Cleared first so that every failure path leaves the out parameter null.
        shapes = null;
        ICdrService service;
        CdrTaskResult failure = TryGetService(ResourceStrings.fqv(-1226093371), out service);
        if (failure != null)
        {
            return failure;
        }
        List<CdrShapeInfo> selected = service.GetSelectedInUnit(ResourceStrings.fqv(-1226151701));
        // A null list and an empty one both map to NothingSelected.
        if (selected == null || selected.Count == 0)
        {
            return CdrTaskResult.Fail(CdrTaskOutcome.NothingSelected, ResourceStrings.fqv(-1226093508));
        }
        // Copies the list into a new array handed to the caller.
        shapes = selected.ToArray();
        return CdrTaskResult.Success();
    }

    public CdrTaskResult ExportSelectionAsImage(string path)
    {
        ICdrService service;
        // Uses the same no-target message as GrabSelection.
        CdrTaskResult failure = TryGetService(ResourceStrings.fqv(-1226093371), out service);
        if (failure != null)
        {
            return failure;
        }
        // The path goes to the service unchecked. An export failure is logged through Reject and
        // reported as Rejected.
        if (!service.ExportAsImage(path, ResourceStrings.fqv(-1226147449), 2048, 300))
        {
            return Reject(ResourceStrings.fqv(-1226093499));
        }
        return CdrTaskResult.Success();
    }

    /// <summary>
    /// Returns null on success with service set. Otherwise it returns the failure for the caller to
    /// pass back and leaves service null, so callers test the returned value, not service.
    /// </summary>
    private CdrTaskResult TryGetService(string noTargetMessage, out ICdrService service)
    {
        service = null;
        // The fixed-service path reports disconnection with pid 0, since no instance exists to
        // supply one.
        if (cdrService != null)
        {
            if (!cdrService.IsConnected)
            {
                return ReportDisconnected(ResourceStrings.fqv(-1226093460), ResourceStrings.fqv(-1226093177), 0);
            }
            service = cdrService;
            return null;
        }
        // instanceProvider is invoked on every call here.
        CdrInstance instance = instanceProvider();
        if (instance == null)
        {
            // No instance yields NoTarget, carrying the message the calling operation passed in.
            LocalLogger.Warn(ResourceStrings.fqv(-1226093638), ResourceStrings.fqv(-1226093100), string.Empty, 0);
            return CdrTaskResult.Fail(CdrTaskOutcome.NoTarget, noTargetMessage);
        }
        // An instance counts as usable only when its State is neither Disconnected nor Shutdown
        // and it holds a connected service. For example, any other state with a null CdrService
        // still fails here, and the logged detail appends the state name and the instance Pid.
        if (instance.State == Dialogs.ConnectionState.Disconnected || instance.State == Dialogs.ConnectionState.Shutdown || instance.CdrService == null || !instance.CdrService.IsConnected)
        {
            return ReportDisconnected(ResourceStrings.fqv(-1226093293) + instance.State.ToString(), ResourceStrings.fqv(-1226093177), instance.Pid);
        }
        service = instance.CdrService;
        return null;
    }

    /// <summary>
    /// Logs the reason after a prefix and returns it unchanged as a Rejected result.
    /// </summary>
    private static CdrTaskResult Reject(string reason)
    {
        LocalLogger.Warn(ResourceStrings.fqv(-1226093638), ResourceStrings.fqv(-1226093306) + reason, string.Empty, 0);
        return CdrTaskResult.Fail(CdrTaskOutcome.Rejected, reason);
    }

    /// <summary>
    /// detail and pid go only to the log, and the caller-facing result carries message.
    /// </summary>
    private static CdrTaskResult ReportDisconnected(string detail, string message, int pid)
    {
        LocalLogger.Warn(ResourceStrings.fqv(-1226093638), ResourceStrings.fqv(-1226093259) + detail + ResourceStrings.fqv(-1226093278) + pid.ToString() + ResourceStrings.fqv(-1226159832), string.Empty, 0);
        return CdrTaskResult.Fail(CdrTaskOutcome.Disconnected, message);
    }
}

internal static partial class FileHelpers
{
    /// <summary>
    /// Blocks the calling thread until DownloadAsync finishes. GetAwaiter().GetResult() rethrows
    /// the task's own exception rather than an AggregateException.
    /// </summary>
    public static string Download(int revision, string channel)
    {
        return DownloadAsync(revision, channel).GetAwaiter().GetResult();
    }

    /// <summary>
    /// BitConverter.ToString yields uppercase hex byte pairs separated by hyphens. A resource
    /// string is then replaced with nothing, and the text is lowercased.
    /// </summary>
    private static string ComputeFileSha256(string path)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // Both the stream and the hash object are disposed whether the hash returns or throws.
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace(ResourceStrings.fqv(-1226157469), string.Empty).ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Best effort: any exception, such as from a locked file, is swallowed, and the caller gets no
    /// signal.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deletes recursively, contents included. Failures are swallowed as in TryDeleteFile, so part
    /// of the tree may remain.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
        }
    }
}

/// <summary>
/// Plain holder. A new instance starts unsuccessful, with null message and detail.
/// </summary>
internal sealed class OperationResult
{
    private bool successful;
    private string message;
    private string detail;

    public OperationResult()
    {
    }

    public bool IsSuccessful()
    {
        return successful;
    }

    public void SetSuccessful(bool value)
    {
        successful = value;
    }

    public string Message
    {
        get { return message; }
        set { message = value; }
    }

    public string GetDetail()
    {
        return detail;
    }

    public void SetDetail(string value)
    {
        detail = value;
    }

    /// <summary>
    /// Success carries a fixed resource-string message plus the caller's detail.
    /// </summary>
    public static OperationResult CreateSuccess(string detail)
    {
        OperationResult result = new OperationResult();
        result.SetSuccessful(true);
        result.Message = ResourceStrings.fqv(-1226167978);
        result.SetDetail(detail);
        return result;
    }

    /// <summary>
    /// Failure carries the caller's message, and detail stays null.
    /// </summary>
    public static OperationResult CreateFailure(string message)
    {
        OperationResult result = new OperationResult();
        result.SetSuccessful(false);
        result.Message = message;
        return result;
    }
}

/// <summary>
/// Bindable state of one connected process. Properties written through SetProperty raise change
/// notification only when the value actually changes. CommandClient, EventListener, CdrService,
/// ToolbarInitialized and LastToolbarInitAt use plain setters and raise none.
/// </summary>
internal sealed class CdrInstance : BindableBase
{
    private int pid;
    private IntPtr hwnd;
    private string cdrVersion;
    private string pipePrefix;
    private string protocolDir;
    private string installRoot;
    private DateTime registeredAt;
    private Dialogs.ConnectionState state;
    private DateTime? lastEventAt;
    private int eventCount;
    private DateTime? lastSelectionChangedAt;
    private bool isActive;
    private int cdrVersionMajor;
    private string bitness;
    private string protocolVersion;
    private PipeMessageClient commandClient;
    private PipeListener eventListener;
    private ICdrService cdrService;
    private bool toolbarInitialized;
    private DateTime? lastToolbarInitAt;
    private string lastCommand;
    private string lastResponse;

    public CdrInstance()
    {
    }

    public int Pid
    {
        get { return pid; }
        set { SetProperty(ref pid, value, ResourceStrings.fqv(-1226105638)); }
    }

    public IntPtr Hwnd
    {
        get { return hwnd; }
        set { SetProperty(ref hwnd, value, ResourceStrings.fqv(-1226105648)); }
    }

    public string CdrVersion
    {
        get { return cdrVersion; }
        set { SetProperty(ref cdrVersion, value, ResourceStrings.fqv(-1226098141)); }
    }

    public int CdrVersionMajor
    {
        get { return cdrVersionMajor; }
        set { SetProperty(ref cdrVersionMajor, value, ResourceStrings.fqv(-1226105659)); }
    }

    public string Bitness
    {
        get { return bitness; }
        set { SetProperty(ref bitness, value, ResourceStrings.fqv(-1226105617)); }
    }

    public string PipePrefix
    {
        get { return pipePrefix; }
        set { SetProperty(ref pipePrefix, value, ResourceStrings.fqv(-1226105631)); }
    }

    public string ProtocolDir
    {
        get { return protocolDir; }
        set { SetProperty(ref protocolDir, value, ResourceStrings.fqv(-1226105840)); }
    }

    public string InstallRoot
    {
        get { return installRoot; }
        set { SetProperty(ref installRoot, value, ResourceStrings.fqv(-1226105794)); }
    }

    public string ProtocolVersion
    {
        get { return protocolVersion; }
        set { SetProperty(ref protocolVersion, value, ResourceStrings.fqv(-1226105812)); }
    }

    public DateTime RegisteredAt
    {
        get { return registeredAt; }
        set { SetProperty(ref registeredAt, value, ResourceStrings.fqv(-1226105770)); }
    }

    public PipeMessageClient CommandClient
    {
        get { return commandClient; }
        set { commandClient = value; }
    }

    public PipeListener EventListener
    {
        get { return eventListener; }
        set { eventListener = value; }
    }

    /// <summary>
    /// Plain setter with no notification. CdrTargetAdapter requires this to be non-null and
    /// connected.
    /// </summary>
    public ICdrService CdrService
    {
        get { return cdrService; }
        set { cdrService = value; }
    }

    /// <summary>
    /// Disconnected and Shutdown make CdrTargetAdapter refuse the instance.
    /// </summary>
    public Dialogs.ConnectionState State
    {
        get { return state; }
        set { SetProperty(ref state, value, ResourceStrings.fqv(-1226155174)); }
    }

    public DateTime? LastEventAt
    {
        get { return lastEventAt; }
        set { SetProperty(ref lastEventAt, value, ResourceStrings.fqv(-1226105789)); }
    }

    public int EventCount
    {
        get { return eventCount; }
        set { SetProperty(ref eventCount, value, ResourceStrings.fqv(-1226105743)); }
    }

    public DateTime? LastSelectionChangedAt
    {
        get { return lastSelectionChangedAt; }
        set { SetProperty(ref lastSelectionChangedAt, value, ResourceStrings.fqv(-1226105760)); }
    }

    public bool IsActive
    {
        get { return isActive; }
        set { SetProperty(ref isActive, value, ResourceStrings.fqv(-1226135067)); }
    }

    public bool ToolbarInitialized
    {
        get { return toolbarInitialized; }
        set { toolbarInitialized = value; }
    }

    public DateTime? LastToolbarInitAt
    {
        get { return lastToolbarInitAt; }
        set { lastToolbarInitAt = value; }
    }

    public string LastCommand
    {
        get { return lastCommand; }
        set
        {
            // SetProperty returns true only on a real change, so the extra notification fires only
            // then.
            if (SetProperty(ref lastCommand, value, ResourceStrings.fqv(-1226105469)))
            {
                RaisePropertyChanged(ResourceStrings.fqv(-1226105423));
            }
        }
    }

    public string LastResponse
    {
        get { return lastResponse; }
        set
        {
            // Shares the extra notification name with LastCommand, raised only when the response
            // changes.
            if (SetProperty(ref lastResponse, value, ResourceStrings.fqv(-1226105377)))
            {
                RaisePropertyChanged(ResourceStrings.fqv(-1226105423));
            }
        }
    }

    /// <summary>
    /// Derived from lastResponse, with no field or change notification of its own.
    /// </summary>
    public bool HasResponse
    {
        get { return !string.IsNullOrEmpty(lastResponse); }
    }
}

/// <summary>
/// Stores each injected service and local helper delegate and exposes it through a getter. No
/// argument is checked for null, so a null passed in comes back as a null property.
/// </summary>
internal sealed class ToolboxServices : IDrareriaToolboxServices
{
    private readonly ICdrService cdr;
    private readonly IDrareriaHttpClient http;
    private readonly IDrareriaSessionProvider session;
    private readonly IBrowserService browser;
    private readonly IQrLoginService qrLogin;
    private readonly IModuleService module;
    private readonly ISelroNexService selroNex;
    private readonly IBannerService banner;
    private readonly ISelroNexFileUploadService upload;
    private readonly IDrareriaStateStore state;
    private readonly IDrareriaNavigation navigation;
    private readonly IDrareriaSelroNexQueries selroNexQueries;
    private readonly Func<string, string> silverRender;
    private readonly Func<string, string> cutoutLocal;
    private readonly Func<byte[], byte[], byte[]> eraseLocal;
    private readonly ICdrVersionConverter convert;
    private readonly ICdrLicenseGate licenseGate;
    private readonly ICdrTarget cdrTarget;

    public ToolboxServices(ICdrService cdr, IDrareriaHttpClient http, IDrareriaSessionProvider session, IBrowserService browser, IQrLoginService qrLogin, IModuleService module, ISelroNexService selroNex, IBannerService banner, ISelroNexFileUploadService upload, IDrareriaStateStore state, IDrareriaNavigation navigation, IDrareriaSelroNexQueries selroNexQueries, Func<string, string> silverRender, Func<string, string> cutoutLocal, Func<byte[], byte[], byte[]> eraseLocal, ICdrVersionConverter convert, ICdrLicenseGate licenseGate, ICdrTarget cdrTarget)
    {
        this.cdr = cdr;
        this.http = http;
        this.session = session;
        this.browser = browser;
        this.qrLogin = qrLogin;
        this.module = module;
        this.selroNex = selroNex;
        this.banner = banner;
        this.upload = upload;
        this.state = state;
        this.navigation = navigation;
        this.selroNexQueries = selroNexQueries;
        this.silverRender = silverRender;
        this.cutoutLocal = cutoutLocal;
        this.eraseLocal = eraseLocal;
        this.convert = convert;
        this.licenseGate = licenseGate;
        this.cdrTarget = cdrTarget;
    }

    public ICdrService Cdr
    {
        get { return cdr; }
    }

    public IDrareriaHttpClient Http
    {
        get { return http; }
    }

    public IDrareriaSessionProvider Session
    {
        get { return session; }
    }

    public IBrowserService Browser
    {
        get { return browser; }
    }

    public IQrLoginService QrLogin
    {
        get { return qrLogin; }
    }

    public IModuleService Module
    {
        get { return module; }
    }

    public ISelroNexService SelroNex
    {
        get { return selroNex; }
    }

    public IBannerService Banner
    {
        get { return banner; }
    }

    public ISelroNexFileUploadService Upload
    {
        get { return upload; }
    }

    public IDrareriaStateStore State
    {
        get { return state; }
    }

    public IDrareriaNavigation Navigation
    {
        get { return navigation; }
    }

    public IDrareriaSelroNexQueries SelroNexQueries
    {
        get { return selroNexQueries; }
    }

    public Func<string, string> SilverRender
    {
        get { return silverRender; }
    }

    public Func<string, string> CutoutLocal
    {
        get { return cutoutLocal; }
    }

    public Func<byte[], byte[], byte[]> EraseLocal
    {
        get { return eraseLocal; }
    }

    public ICdrVersionConverter Convert
    {
        get { return convert; }
    }

    public ICdrLicenseGate LicenseGate
    {
        get { return licenseGate; }
    }

    public ICdrTarget CdrTarget
    {
        get { return cdrTarget; }
    }

    /// <summary>
    /// How the shell shows its about page for a host window; the composition root sets it.
    /// </summary>
    internal Action<IntPtr> ShowAboutAction { get; set; }

    /// <summary>
    /// Does nothing while ShowAboutAction is unset.
    /// </summary>
    public void ShowAbout(IntPtr owner)
    {
        ShowAboutAction?.Invoke(owner);
    }
}

/// <summary>
/// Plain holder. valid defaults to false and the strings default to null until set.
/// </summary>
internal sealed class ErrorInfo
{
    private bool valid;
    private string errorMessage;
    private string errorDetail;
    private string errorSource;

    public ErrorInfo()
    {
    }

    public bool IsValid()
    {
        return valid;
    }

    public void SetValid(bool value)
    {
        valid = value;
    }

    public string ErrorMessage
    {
        get { return errorMessage; }
        set { errorMessage = value; }
    }

    public string GetErrorDetail()
    {
        return errorDetail;
    }

    public void SetErrorDetail(string value)
    {
        errorDetail = value;
    }

    public string GetErrorSource()
    {
        return errorSource;
    }

    public void SetErrorSource(string value)
    {
        errorSource = value;
    }
}
