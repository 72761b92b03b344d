/*
 * View-model for an image tools panel in the CorelDRAW add-in: it exposes image-processing
 * commands plus an HTTP download and upload feature with bindable status, progress and result
 * properties. The constructor takes the CorelDRAW application object from AttachBridge, creates
 * every command, and only then attaches the download and upload bridges; Cleanup detaches both
 * bridges before the base cleanup. Each state property raises PropertyChanged only when its value
 * actually changes, and the two in-progress flags also refresh their Idle mirror and the matching
 * start command's availability.
 */
using LordaFen;
using LordaFen.Common;
using LordaFen.Views;
using DrareriaShared.UI.Controls;
using Corel.Interop.VGCore;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverInvokeCppLib;
using SilverUtil.Logging;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Threading;

internal sealed partial class ImageToolsViewModel : GalaSoft.MvvmLight.ViewModelBase
{
    /// <summary>
    /// Captures the dispatcher of the thread that constructs the view model, so the instance should
    /// be created on the UI thread.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private string currentDownloadId;
    private bool downloadFlag;
    private string httpDownloadUrl = "https://files.example/file/download/sample.tar.gz";
    private string httpDownloadStatus = string.Empty;
    private double httpDownloadProgress;
    private bool isHttpDownloadInProgress;
    private string httpDownloadSavedPath;
    private bool hasDownloadProgress;
    private long lastDownloadBytesReceived;
    private string currentUploadId;
    private bool uploadFlag;
    private string httpUploadUrl = "tau-to-ttf-main.zip";
    private string httpUploadStatus = "`to.ttf`";
    private double httpUploadProgress;
    private bool isHttpUploadInProgress;
    private string httpUploadSelectedFile;
    private string httpUploadLastResponse;

    /// <summary>
    /// Commands are built with keepTargetAlive false, so MvvmLight holds their handlers weakly; the
    /// view model must stay referenced elsewhere, for example as a view's DataContext, or the
    /// commands stop firing.
    /// </summary>
    public ImageToolsViewModel()
    {
        // Read once here, so cdrApplication does not follow later changes to
        // AttachBridge.CdrApplication, unlike HasComSupport, which reads the bridge each time.
        cdrApplication = AttachBridge.CdrApplication; // 获取Cdr工程对象
        ImageCutoutCommand = new RelayCommand(OnImageCutout, false);
        ImageBreakPngElementCommand = new RelayCommand(OnImageBreakPngElement, false);
        MaterialExtractionCommand = new RelayCommand(OnMaterialExtraction, false);

        // 初始化图片处理命令
        ImageEnhanceACommand = new RelayCommand(OnImageEnhanceA, false);

        ImageEnhanceBCommand = new RelayCommand(OnImageEnhanceB, false);

        // 初始化火山引擎图片放大命令
        ImageUpscaleByVolcengineCommand = new RelayCommand(OnImageUpscaleByVolcengine, false);

        // 初始化火山引擎图片超分命令
        ImageEnhanceByVolcengineComnand = new RelayCommand(OnImageEnhanceByVolcengine, false);

        // 初始化擦除区域命令
        OpenEraseRegionWindowCommand = new RelayCommand(OnOpenEraseRegionWindow, false);

        // 初始化框选重绘命令
        OpenInpaintRegionWindowCommand = new RelayCommand(OnOpenInpaintRegionWindow, false);

        PicWishPhotoEnhancerTextCommand = new RelayCommand(OnPicWishPhotoEnhancerText, false);

        // 初始化 HTTP 下载命令
        StartHttpDownloadCommand = new RelayCommand(StartHttpDownload, CanStartHttpDownload, false);
        StartHttpUploadCommand = new RelayCommand(StartHttpUpload, CanStartHttpUpload, false);

        // The bridges are attached after the commands exist, so any state update raised during
        // attachment finds StartHttpDownloadCommand and StartHttpUploadCommand already set.
        AttachDownloadBridge();
        AttachUploadBridge();
    }

    /// <summary>
    /// Detaches the bridges before base.Cleanup so that handlers are removed while the instance is
    /// still fully set up.
    /// </summary>
    public override void Cleanup()
    {
        DetachDownloadBridge();
        DetachUploadBridge();
        base.Cleanup();
    }

    // 声明一个RelayCommand对象
    public RelayCommand ImageCutoutCommand { get; private set; }

    // 声明一个RelayCommand对象
    public RelayCommand ImageBreakPngElementCommand { get; private set; }

    // 声明一个RelayCommand对象
    public RelayCommand ImageEnhanceACommand { get; private set; }

    // 声明一个RelayCommand对象
    public RelayCommand ImageEnhanceBCommand { get; private set; }

    // 声明一个RelayCommand对象
    public RelayCommand ImageUpscaleByVolcengineCommand { get; private set; }

    // 声明一个RelayCommand对象
    public RelayCommand ImageEnhanceByVolcengineComnand { get; private set; }

    // 声明一个RelayCommand对象
    public RelayCommand OpenEraseRegionWindowCommand { get; private set; }

    // 声明一个RelayCommand对象
    public RelayCommand OpenInpaintRegionWindowCommand { get; private set; }

    // 声明一个RelayCommand对象
    public RelayCommand PicWishPhotoEnhancerTextCommand { get; private set; }

    /// <summary>
    /// Snapshot of the CorelDRAW application object taken in the constructor; it may be null when
    /// no COM host is attached.
    /// </summary>
    private IVGApplication cdrApplication;//声明一个Cdr工程对象

    /// <summary>
    /// Evaluated live on each read, so it reports the bridge's current state; no change
    /// notification is raised for it, so bindings only see the value at the time they read it.
    /// </summary>
    public bool HasComSupport
    {
        get { return AttachBridge.CdrApplication != null; }
    }

    // 声明一个RelayCommand对象
    public RelayCommand TestUploadViaBrareRiaCommand { get; private set; }

    // 声明一个RelayCommand对象
    public RelayCommand TestDownloadViaBrareRiaCommand { get; private set; }

    // 声明一个RelayCommand对象
    public RelayCommand StartHttpDownloadCommand { get; private set; }

    // 声明一个RelayCommand对象
    public RelayCommand StartHttpUploadCommand { get; private set; }

    // 声明一个RelayCommand对象
    public RelayCommand MaterialExtractionCommand { get; private set; }

    /// <summary>
    /// The only download property with a public setter, so the view can bind the URL two-way; the
    /// other download state is set only inside this class.
    /// </summary>
    public string HttpDownloadUrl
    {
        get { return httpDownloadUrl; }
        set
        {
            if (httpDownloadUrl != value)
            {
                httpDownloadUrl = value;
                RaisePropertyChanged(nameof(HttpDownloadUrl));
            }
        }
    }

    public string HttpDownloadStatus
    {
        get { return httpDownloadStatus; }
        private set
        {
            if (httpDownloadStatus != value)
            {
                httpDownloadStatus = value;
                RaisePropertyChanged(nameof(HttpDownloadStatus));
            }
        }
    }

    public double HttpDownloadProgress
    {
        get { return httpDownloadProgress; }
        private set
        {
            // Comparing against double.Epsilon means any nonzero difference counts as a change:
            // 0.25 to 0.25 raises nothing, while 0.25 to 0.2500001 raises PropertyChanged.
            if (Math.Abs(httpDownloadProgress - value) > double.Epsilon)
            {
                httpDownloadProgress = value;
                RaisePropertyChanged(nameof(HttpDownloadProgress));
            }
        }
    }

    /// <summary>
    /// Setting this flag raises three updates: its own change, IsHttpDownloadIdle, which is derived
    /// from it and has no setter, and a re-query of the start command's can-execute.
    /// </summary>
    public bool IsHttpDownloadInProgress
    {
        get { return isHttpDownloadInProgress; }
        private set
        {
            if (isHttpDownloadInProgress != value)
            {
                isHttpDownloadInProgress = value;
                RaisePropertyChanged(nameof(IsHttpDownloadInProgress));
                RaisePropertyChanged(nameof(IsHttpDownloadIdle));
                // The null-conditional guards the case where the flag is set before the
                // constructor has assigned the command.
                StartHttpDownloadCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Inverse of IsHttpDownloadInProgress for bindings that need a positive flag; its notification
    /// comes only from that property's setter.
    /// </summary>
    public bool IsHttpDownloadIdle
    {
        get { return !IsHttpDownloadInProgress; }
    }

    public string HttpDownloadSavedPath
    {
        get { return httpDownloadSavedPath; }
        private set
        {
            if (httpDownloadSavedPath != value)
            {
                httpDownloadSavedPath = value;
                RaisePropertyChanged(nameof(HttpDownloadSavedPath));
            }
        }
    }

    /// <summary>
    /// Public setter for two-way binding of the upload target; unlike the other upload state, it
    /// can be changed from the view.
    /// </summary>
    public string HttpUploadUrl
    {
        get { return httpUploadUrl; }
        set
        {
            if (httpUploadUrl != value)
            {
                httpUploadUrl = value;
                RaisePropertyChanged(nameof(HttpUploadUrl));
            }
        }
    }

    public string HttpUploadStatus
    {
        get { return httpUploadStatus; }
        private set
        {
            if (httpUploadStatus != value)
            {
                httpUploadStatus = value;
                RaisePropertyChanged(nameof(HttpUploadStatus));
            }
        }
    }

    public double HttpUploadProgress
    {
        get { return httpUploadProgress; }
        private set
        {
            // Same epsilon test as the download progress: identical values are skipped, and any
            // real difference notifies.
            if (Math.Abs(httpUploadProgress - value) > double.Epsilon)
            {
                httpUploadProgress = value;
                RaisePropertyChanged(nameof(HttpUploadProgress));
            }
        }
    }

    /// <summary>
    /// Mirrors the download flag: also notifies IsHttpUploadIdle and refreshes
    /// StartHttpUploadCommand so the start action is re-enabled or disabled with the state.
    /// </summary>
    public bool IsHttpUploadInProgress
    {
        get { return isHttpUploadInProgress; }
        private set
        {
            if (isHttpUploadInProgress != value)
            {
                isHttpUploadInProgress = value;
                RaisePropertyChanged(nameof(IsHttpUploadInProgress));
                RaisePropertyChanged(nameof(IsHttpUploadIdle));
                StartHttpUploadCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsHttpUploadIdle
    {
        get { return !IsHttpUploadInProgress; }
    }

    /// <summary>
    /// Set only inside the class; the view reads the chosen file path from here.
    /// </summary>
    public string HttpUploadSelectedFile
    {
        get { return httpUploadSelectedFile; }
        private set
        {
            if (httpUploadSelectedFile != value)
            {
                httpUploadSelectedFile = value;
                RaisePropertyChanged(nameof(HttpUploadSelectedFile));
            }
        }
    }

    /// <summary>
    /// Holds the latest upload response text for display; it is replaced only when the new value
    /// differs.
    /// </summary>
    public string HttpUploadLastResponse
    {
        get { return httpUploadLastResponse; }
        private set
        {
            if (httpUploadLastResponse != value)
            {
                httpUploadLastResponse = value;
                RaisePropertyChanged(nameof(HttpUploadLastResponse));
            }
        }
    }
}
