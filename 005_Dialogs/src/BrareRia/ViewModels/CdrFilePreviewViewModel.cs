/*
 * Drives the single-file CDR preview window. SetFileByFilePath reads the file's thumbnail, version
 * and fonts, and lists the installed CorelDRAW versions allowed to open it. When the external
 * conversion tool exists, it also starts a background task that tries to replace the thumbnail
 * with a better image: the file is converted to SVG, then either drawn as a vector image or
 * swapped for a compressed raster preview, with progress reported through HdState. Each UI update
 * from that worker goes through the dispatcher and is dropped unless the worker is still the task
 * held in _hdLoadTask. OnOpenFile opens the document in the selected install, either in a new
 * process or through COM automation.
 */
namespace BrareRia.ViewModels
{
    using LordaFen.Services;
    using BrareRia.Common;
    using Dialogs;
    using Prism.Commands;
    using Prism.Mvvm;
    using SharpVectors.Converters;
    using SharpVectors.Renderers.Wpf;
    using SilverUtil.Logging;
    using SilverUtil.Models;
    using SilverUtil.SilverHttpUtil;
    using SilverUtil.SilverPathUtil;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;


    /// <summary>
    /// CDR文件预览窗口的ViewModel。
    /// </summary>
    internal sealed partial class CdrFilePreviewViewModel : BindableBase
    {
        /// <summary>
        /// Used after COM activation to bring the application window, identified by the handle read
        /// from the automation object, to the foreground.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// moduleService is only used through a null-conditional call, so a null service just makes
        /// OnInstallHdModule skip navigation.
        /// </summary>
        public CdrFilePreviewViewModel(string filePath, IModuleService moduleService)
        {
            _moduleService = moduleService;
            InitPrismCommands();
            SetFileByFilePath(filePath);
        }

        /// <summary>
        /// 初始化委托命令。
        /// </summary>
        private void InitPrismCommands()
        {
            // 任意命令成员的值，可以绑定到按钮的Command属性，实现对ViewModel的方法调用；
            OpenFileCommand = new DelegateCommand<Window>(OnOpenFile);
            OpenSvgInBrowserCommand = new DelegateCommand(OnOpenSvgInBrowser);
            CloseWindowCommand = new DelegateCommand<Window>(OnClose);
            InstallHdModuleCommand = new DelegateCommand(OnInstallHdModule);
        }

        /// <summary>
        /// 添加在安装高清预览模块前执行的回调。
        /// </summary>
        public void AddLoadedHandler(Action callbackAction)
        {
            // Callbacks run synchronously at the start of OnInstallHdModule, before the navigation
            // is queued.
            installHdModuleCallbackAction += callbackAction;
        }

        public void RemoveLoadedHandler(Action callbackAction)
        {
            installHdModuleCallbackAction -= callbackAction;
        }

        /// <summary>
        /// 实际的“安装高清预览模块”按钮回调
        /// </summary>
        private void OnInstallHdModule()
        {
            // 执行关闭窗口之前的委托；
            installHdModuleCallbackAction?.Invoke();
            // 调用Dispatcher.BeginInvoke方式，以Background优先级排队执行，不阻塞当前操作；
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Runs only after the callbacks above have returned, because BeginInvoke just
                // queues the work.
                _moduleService?.NavigateToModulePage("CdrFilePreview", "可启动HD图片预览");
            }));
        }

        /// <summary>
        /// 关闭窗口。
        /// </summary>
        private void OnClose(Window window)
        {
            window?.Close();
        }

        /// <summary>
        /// 重新加载指定路径的CDR文件预览信息
        /// </summary>
        public void ReloadCdrFile(string filePath)
        {
            SetFileByFilePath(filePath);
        }

        /// <summary>
        /// 根据路径加载CDR文件预览信息
        /// </summary>
        private void SetFileByFilePath(string filePath)
        {
            // Resets all per-file state first. Clearing _hdLoadTask makes any background load
            // still running for the previous file fail IsCurrentHdLoad, so its results are
            // discarded.
            CdrSvgPath = null;
            // Goes through the setter, which raises no notification if the state is already
            // Thumbnail.
            HdState = ImageSourceKind.Thumbnail;
            cdrFileInfo = null;
            _hdLoadTask = null;

            CdrFilePath = filePath;
            CdrFileName = Path.GetFileName(filePath);
            try
            {
                // Any exception leaves cdrFileInfo null, and loading continues with the fallback
                // thumbnail and no version or fonts.
                cdrFileInfo = CdrFileInfoUtil.GetCdrFileInfo(filePath);
            }
            catch (Exception)
            {
                // 什么也不干
            }

            // Cleared in place rather than replaced, so the bound collection keeps its instance.
            FontsList.Clear();

            if (cdrFileInfo != null)
            {
                CdrThumbnail = cdrFileInfo.thumbnail;
                if (cdrFileInfo.CdrVer != null)
                {
                    //可能为null
                    CdrVer = cdrFileInfo.CdrVer.CdrVersionName;
                }
                else
                {
                    CdrVer = null;
                }

                // Null and empty names are skipped for display only; the background check below
                // receives the unfiltered list.
                foreach (string font in cdrFileInfo.fonts)
                {
                    if (!string.IsNullOrEmpty(font))
                    {
                        FontsList.Add(font);
                    }
                }

                // Fire-and-forget; this method does not wait for the font check.
                Task.Run(() => GetInfoUtil.CheckLackFonts(cdrFileInfo.fonts));
            }
            else
            {
                CdrThumbnail = null;
                CdrVer = null;
            }

            // Both panels go back to their defaults before SetCdrExeListAndVersionTextColor runs,
            // which may hide the open panel again when no install is left.
            CannotOpenFileNoticeVisibility = Visibility.Hidden;
            OpenPanelVisibility = Visibility.Visible;


            // Must run after cdrFileInfo and CdrVer are set, because it filters installs by the
            // document's version and branches on CdrVer.
            SetCdrExeListAndVersionTextColor();

            // Covers both unreadable file info and a file whose embedded thumbnail is null.
            if (CdrThumbnail == null)
            {
                CdrThumbnail = new BitmapImage(new Uri(@"pack://application:,,,/BrareRia;component/NewUI/Resources/LoadToReview.png"));
            }

            // Each load resets this choice to false.
            OpenFileByNewCdr = false;

            IsHdPreviewAvailable = ExternalToolHelper.ToolExists();
            // 可用时在后台生成并加载高清预览
            if (IsHdPreviewAvailable)
            {
                // The returned task is stored so the worker's dispatcher updates can compare their
                // own task id with it.
                _hdLoadTask = Task.Run(() => LoadCdrSvgLog());
            }


        }

        private void OnOpenSvgInBrowser()
        {
            // Does nothing until the background load has set CdrSvgPath, or when that file no
            // longer exists.
            if (!string.IsNullOrEmpty(CdrSvgPath) && File.Exists(CdrSvgPath))
            {
                Process.Start(CdrSvgPath);
            }
        }

        #region 是否采用CorelDRW打开CDR文件

        /// <summary>
        /// 使用选中的CorelDRAW版本打开CDR文件
        /// </summary>
        private void OnOpenFile(Window window)
        {
            // Each failed check shows a message box and returns without hiding the window.
            if (!File.Exists(CdrFilePath))
            {
                MessageBox.Show(ResourceStrings.GetString(-1226052317), ResourceStrings.GetString(-1226052280), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Guards the index into cdrInfoList, which is empty when nothing is installed or every
            // install was filtered out.
            if (SelectedCdrExeIdx < 0 || SelectedCdrExeIdx >= cdrInfoList.Count)
            {
                MessageBox.Show(ResourceStrings.GetString(-1226052231), ResourceStrings.GetString(-1226052280), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Called only after the index check, because ShouldOpenByNewProcess reads cdrInfoList
            // at SelectedCdrExeIdx.
            if (ShouldOpenByNewProcess())
            {
                // The file path is placed between two resource strings to form the command line
                // for the selected install's executable.
                string arguments = string.Concat(ResourceStrings.GetString(-1226051952), CdrFilePath, ResourceStrings.GetString(-1226092319));
                Process.Start(new ProcessStartInfo(cdrInfoList[SelectedCdrExeIdx].CorelDRWExePath, arguments)
                {
                    CreateNoWindow = true,
                    UseShellExecute = true
                });
                window.Hide();
                return;
            }
            try
            {
                // The COM ProgID is a resource prefix followed by the selected install's major
                // version number, so each installed major version resolves to its own automation
                // class.
                Type appType = Type.GetTypeFromProgID(string.Concat(ResourceStrings.GetString(-1226051961), cdrInfoList[SelectedCdrExeIdx].CdrVersionMajor.ToString()));
                if (appType == null)
                {
                    MessageBox.Show(ResourceStrings.GetString(-1226051926), ResourceStrings.GetString(-1226052280), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                CorelAutomationObject app = Activator.CreateInstance(appType) as CorelAutomationObject;
                if (app == null)
                {
                    MessageBox.Show(ResourceStrings.GetString(-1226051926), ResourceStrings.GetString(-1226052280), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ((IComNamedItem)app).IsVisible = true;
                // The application is made visible before the lookup; a null result from Lookup is
                // treated as a failure to open the file.
                if (((IComNamedItem)app).Lookup(CdrFilePath, 0) == null)
                {
                    MessageBox.Show(ResourceStrings.GetString(-1226051845), ResourceStrings.GetString(-1226052280), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                ((IComHandle)((IComNamedItem)app).Parent).Activate();
                // Activate is called on the parent object first; then its Handle is passed to
                // SetForegroundWindow.
                SetForegroundWindow((IntPtr)((IComHandle)((IComNamedItem)app).Parent).Handle);
            }
            catch (Exception)
            {
                // Any exception in the COM path lands here, and execution then continues to the
                // Hide below.
                MessageBox.Show(ResourceStrings.GetString(-1226052090), ResourceStrings.GetString(-1226052280), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Reached after COM success or after the catch; the early returns inside the try leave
            // the window visible.
            window.Hide();
        }

        /// <summary>
        /// 选中的CorelDRAW未在运行或要求新开时，用新进程打开文件
        /// </summary>
        private bool ShouldOpenByNewProcess()
        {
            // An explicit request wins before any process lookup.
            if (OpenFileByNewCdr)
            {
                return true;
            }
            // Returns false only when a running process has exactly the selected install's
            // executable path, compared without regard to case. With no match, or no running
            // process, a new process is started.
            foreach (string exePath in GetRunningProcessPaths(ResourceStrings.GetString(-1226105125)))
            {
                if (exePath.Equals(cdrInfoList[SelectedCdrExeIdx].CorelDRWExePath, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 设置版本下拉列表的选项，关联已安装的软件版本；
        /// </summary>
        private void SetCdrExeListAndVersionTextColor()
        {
            // Rebuilt on each load. CdrExeList holds display names and cdrInfoList the matching
            // installs at the same index, so SelectedCdrExeIdx addresses both.
            CdrExeList = new ObservableCollection<string>();
            List<InstalledCdrInfo> cdrExeList = InstalledCdrInfo.GetAllInstalledInfo();
            cdrInfoList = new List<InstalledCdrInfo>();
            foreach (var item in cdrExeList)
            {
                // An install whose major version is lower than the document's is skipped: a
                // version-20 document drops a version-18 install but keeps 20 and 24. When either
                // version is unknown, the install is kept.
                CdrVersion cdrVer = CdrVersion.GetCdrVersionByVersionMajor(item.CdrVersionMajor);
                // 打开文件的版本高于CDR文档，会丢失字体，禁止非法操作
                if (cdrFileInfo != null && cdrFileInfo.CdrVer != null && cdrVer != null && cdrFileInfo.CdrVer.CdrVersionMajor > cdrVer.CdrVersionMajor)
                {
                    continue;
                }
                // An install with no known version is still listed, with an empty display name.
                string cdrVersionName = string.Empty;
                if (cdrVer != null)
                {
                    cdrVersionName = cdrVer.CdrVersionName;
                }

                CdrExeList.Add(cdrVersionName);
                cdrInfoList.Add(item);
            }

            // When the document's version is unknown, placeholder text replaces CdrVer and the
            // method returns without setting a selection or changing the panels.
            if (string.IsNullOrEmpty(CdrVer))
            {
                VersionTextColor = ResourceStrings.GetString(-1226052488);
                CdrVer = ResourceStrings.GetString(-1226161213);
                return;
            }
            // With at least one usable install, the first one is preselected.
            if (CdrExeList.Count > 0)
            {
                SelectedCdrExeIdx = 0;
                VersionTextColor = ResourceStrings.GetString(-1226052501);
                return;
            }
            // Reached only when the version is known but no install passed the filter; the open
            // panel is swapped for the cannot-open notice.
            VersionTextColor = ResourceStrings.GetString(-1226052193);
            CannotOpenFileNoticeVisibility = Visibility.Visible;
            OpenPanelVisibility = Visibility.Hidden;
        }
        #endregion


        #region Public Attributes

        /// <summary>
        /// 可以通过SetFileByFilePath函数设置；
        /// </summary>
        public ImageSource CdrThumbnail
        {
            get
            {
                return _thumbnailSource;
            }
            private set
            {
                _thumbnailSource = value;
                RaisePropertyChanged(nameof(CdrThumbnail));
            }
        }

        public string CdrFileName
        {
            get
            {
                return _cdrFileName;
            }
            private set
            {
                _cdrFileName = value;
                RaisePropertyChanged(nameof(CdrFileName));
            }
        }

        public string CdrFilePath
        {
            get
            {
                return _cdrFilePath;
            }
            private set
            {
                _cdrFilePath = value;
                RaisePropertyChanged(nameof(CdrFilePath));
            }
        }

        public string CdrVer
        {
            get
            {
                return _cdrVer;
            }
            private set
            {
                _cdrVer = value;
                RaisePropertyChanged(nameof(CdrVer));
            }
        }

        public ObservableCollection<string> CdrExeList
        {
            get
            {
                return _cdrExeList;
            }
            private set
            {
                _cdrExeList = value;
                RaisePropertyChanged(nameof(CdrExeList));
            }
        }

        public int SelectedCdrExeIdx
        {
            get
            {
                return _selectedCdrExeIdx;
            }
            set
            {
                _selectedCdrExeIdx = value;
                RaisePropertyChanged(nameof(SelectedCdrExeIdx));
            }
        }

        public string VersionTextColor
        {
            get
            {
                return _versionTextColor;
            }
            private set
            {
                _versionTextColor = value;
                RaisePropertyChanged(nameof(VersionTextColor));
            }
        }

        public System.Windows.Visibility CannotOpenFileNoticeVisibility
        {
            get
            {
                return _cannotOpenFileNoticeVisibility;
            }
            private set
            {
                _cannotOpenFileNoticeVisibility = value;
                RaisePropertyChanged(nameof(CannotOpenFileNoticeVisibility));
            }
        }

        public Visibility OpenPanelVisibility
        {
            get
            {
                return _openPanelVisibility;
            }
            private set
            {
                _openPanelVisibility = value;
                RaisePropertyChanged(nameof(OpenPanelVisibility));
            }
        }

        /// <summary>
        /// 是否采用新的CDR打开文件
        /// </summary>
        public bool OpenFileByNewCdr
        {
            get
            {
                return _openFileByNewCdr;

            }
            set
            {
                _openFileByNewCdr = value;
                RaisePropertyChanged(nameof(OpenFileByNewCdr));
            }
        }

        public Brush OverlayBackground
        {
            get
            {
                return _overlayBackground;
            }
            set
            {
                _overlayBackground = value;
                RaisePropertyChanged(nameof(OverlayBackground));
            }
        }

        public ObservableCollection<string> FontsList
        {
            get
            {
                return _fontsList;
            }
            set
            {
                _fontsList = value;
                RaisePropertyChanged(nameof(FontsList));
            }
        }

        public bool IsPinned
        {
            get { return _isPinned; }
            set
            {
                _isPinned = value;
                RaisePropertyChanged(nameof(IsPinned));
            }
        }

        public bool IsTopmost
        {
            get => _isTopmost;
            set
            {
                _isTopmost = value;
                RaisePropertyChanged(nameof(IsTopmost));
            }
        }

        public DelegateCommand<Window> OpenFileCommand { get; private set; }

        public DelegateCommand OpenSvgInBrowserCommand { get; private set; }

        public DelegateCommand InstallHdModuleCommand { get; private set; }

        public DelegateCommand<Window> CloseWindowCommand { get; private set; }

        #endregion
        #region CDR原版预览转编成SVG，加载SVG
        /// <summary>
        /// The setter ignores assignments of the current value and also notifies
        /// IsHdPreviewLargeSvg, which is derived from this state.
        /// </summary>
        public ImageSourceKind HdState
        {
            get => _hdPreviewState;
            private set
            {
                if (_hdPreviewState == value)
                {
                    return;
                }
                _hdPreviewState = value;
                RaisePropertyChanged(nameof(HdState));
                RaisePropertyChanged(nameof(IsHdPreviewLargeSvg));
            }
        }

        /// <summary>
        /// True only in the Degraded state, which LoadCachedPreviewImage sets after showing a
        /// raster preview instead of the vector drawing.
        /// </summary>
        public bool IsHdPreviewLargeSvg => _hdPreviewState == ImageSourceKind.Degraded;
        public string CdrSvgPath
        {
            get => _cdrSvgPath;
            private set
            {
                _cdrSvgPath = value;
                RaisePropertyChanged(nameof(CdrSvgPath));
            }
        }

        /// <summary>
        /// Also notifies IsHdModuleMissing, its negation, so both bindings update together.
        /// </summary>
        public bool IsHdPreviewAvailable
        {
            get => _isHdPreviewAvailable;
            private set
            {
                _isHdPreviewAvailable = value;
                RaisePropertyChanged(nameof(IsHdPreviewAvailable));
                RaisePropertyChanged(nameof(IsHdModuleMissing));
            }
        }

        public bool IsHdModuleMissing => !IsHdPreviewAvailable;

        /// <summary>
        /// Runs on a worker thread, and every HdState change is marshalled to the dispatcher. It
        /// moves Loading to Svg, Degraded, Failed or back to Thumbnail.
        /// </summary>
        private void LoadCdrSvgLog()
        {
            // Captured here because the lambdas below run on the UI thread, where Task.CurrentId
            // would not identify this worker.
            int? hdTaskId = Task.CurrentId;
            try
            {
                // Dispatcher.Invoke blocks the worker until the UI thread has run the update, so
                // states are applied in the order this method reaches them.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!IsCurrentHdLoad(hdTaskId)) return;
                    HdState = ImageSourceKind.Loading;
                });

                // The conversion runs on the worker thread. A null or empty result, or a path to a
                // missing file, returns the view to the original thumbnail.
                string svgPath = ExternalToolHelper.ConvertFileCached(CdrFilePath, null);
                if (string.IsNullOrEmpty(svgPath) || !File.Exists(svgPath))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (!IsCurrentHdLoad(hdTaskId)) return;
                        HdState = ImageSourceKind.Thumbnail;
                    });
                    return;
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!IsCurrentHdLoad(hdTaskId)) return;
                    // Set as soon as the SVG exists, so the browser command works even if later
                    // rendering fails.
                    CdrSvgPath = svgPath;
                });
                // 30 MiB, which is 31,457,280 bytes; larger SVGs are not parsed directly.
                const long maxVectorPreviewLength = 30L * 1024L * 1024L;
                long svgLength = new FileInfo(svgPath).Length;
                string vectorPreviewPath = Path.ChangeExtension(svgPath, ".webp");

                // A .webp file next to the SVG with the same base name counts as a cached preview
                // and skips both SVG parsing and compression.
                if (File.Exists(vectorPreviewPath))
                {
                    LocalLogger.Write("CdrFilePreview", "正在进行缓存矢量预览", LogLevel.Debug, string.Empty);
                    LoadCachedPreviewImage(vectorPreviewPath);
                    return;
                }

                if (svgLength <= maxVectorPreviewLength)
                {
                    try
                    {
                        // Parsing runs on the worker thread; a null drawing or an exception falls
                        // through to the compressed-image path below.
                        FileSvgReader svgReader = new FileSvgReader(new WpfDrawingSettings(), false);
                        DrawingGroup drawingGroup = svgReader.Read(svgPath);
                        if (drawingGroup != null)
                        {
                            DrawingImage drawingImage = new DrawingImage(drawingGroup);
                            // Frozen so the drawing built on this worker thread can be used by the
                            // UI thread.
                            drawingImage.Freeze();

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (!IsCurrentHdLoad(hdTaskId)) return;
                                CdrThumbnail = drawingImage;
                                HdState = ImageSourceKind.Svg;
                            });
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // 一些CDR生成的SVG路径数据字符串可能会造成堆栈溢出
                        LocalLogger.Warn("CdrFilePreview", $"直接绘制SVG失败，尝试加载缩小版{ex.Message}", string.Empty);
                    }
                }
                else
                {
                    // 大图直接降级，避免单次解析/渲染卡死；
                    LocalLogger.Write("CdrFilePreview", $"SVG 过大（{svgLength / 1024 / 1024}MB），正在转换为矢量预览", LogLevel.Debug, string.Empty);
                }

                // Reached when the SVG is over the size limit, its parse threw, or it produced no
                // drawing; asks the tool for a compressed conversion with the argument 2048.
                string thumbnailPath = ExternalToolHelper.ConvertWithCompressedImages(svgPath, 2048);
                if (!string.IsNullOrEmpty(thumbnailPath) && File.Exists(thumbnailPath))
                {
                    LoadCachedPreviewImage(thumbnailPath);
                    return;
                }

                // Neither a drawing nor a compressed preview could be produced.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!IsCurrentHdLoad(hdTaskId)) return;
                    HdState = ImageSourceKind.Failed;
                });
            }
            catch (Exception ex)
            {
                // Any exception, including one from the conversion calls, returns the view to the
                // original thumbnail rather than Failed.
                LocalLogger.Warn("CdrFilePreview", $"生成失败原因: {ex.Message}", string.Empty);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!IsCurrentHdLoad(hdTaskId)) return;
                    HdState = ImageSourceKind.Thumbnail;
                });
            }
        }

        private void LoadCachedPreviewImage(string imagePath)
        {
            // Called only from LoadCdrSvgLog on the same worker, so this id matches the one that
            // method captured.
            int? hdTaskId = Task.CurrentId;
            try
            {
                // PNG/WebP 预览统一使用 BitmapImage。
                const int maxPreviewPixelSize = 2048;
                // 4,194,304 pixels. A 2048 by 2048 image passes exactly, while 2048 by 2049 fails
                // on height and 3000 by 1000 fails on width.
                const int maxPreviewCoveragePixels = 4 * 1024 * 1024;

                int decodePixelWidth;
                int decodePixelHeight;

                // 先读取原图尺寸
                using (FileStream stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Only the first frame's dimensions are read, before deciding whether to
                    // decode the whole image.
                    BitmapSource source = BitmapDecoder.Create(
                        stream,
                        BitmapCreateOptions.None,
                        BitmapCacheOption.None).Frames[0];

                    decodePixelWidth = source.PixelWidth;
                    decodePixelHeight = source.PixelHeight;
                }

                // Oversized images end in Failed without being fully decoded.
                if (decodePixelWidth > maxPreviewPixelSize || decodePixelHeight > maxPreviewPixelSize ||
                    ((long)decodePixelWidth * decodePixelHeight) > maxPreviewCoveragePixels)
                {
                    // 避免解码极端超大图。
                    LocalLogger.Warn("CdrFilePreview",
                        $"缩略图分辨率太高（{decodePixelWidth}×{decodePixelHeight}），丢弃；请更换一个less-than 2K的文件",
                        string.Empty);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (!IsCurrentHdLoad(hdTaskId)) return;
                        HdState = ImageSourceKind.Failed;
                    });
                    return;
                }

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards; Freeze then lets the worker hand the bitmap to the UI thread.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.UriSource = new Uri(imagePath);
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!IsCurrentHdLoad(hdTaskId)) return;
                    CdrThumbnail = bitmapImage;
                    // Degraded marks a raster preview, as opposed to Svg for a vector drawing.
                    HdState = ImageSourceKind.Degraded;
                });
            }
            catch (Exception ex)
            {
                // A read or decode failure falls back to the thumbnail.
                LocalLogger.Warn("CdrFilePreview", $"高清缓存图载入失败 {ex.Message}", string.Empty);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!IsCurrentHdLoad(hdTaskId)) return;
                    HdState = ImageSourceKind.Thumbnail;
                });
            }
        }
        /// <summary>
        /// True when the given background task is the one started by the latest load.
        /// </summary>
        private bool IsCurrentHdLoad(int? taskId)
        {
            // False after SetFileByFilePath clears _hdLoadTask, and false for an older worker once
            // a newer task is stored, because their ids differ.
            return _hdLoadTask != null && _hdLoadTask.Id == taskId;
        }
        #endregion
        private readonly IModuleService _moduleService;
        private Action installHdModuleCallbackAction;
        /// <summary>
        /// Null when reading the file failed; SetCdrExeListAndVersionTextColor then keeps every
        /// install.
        /// </summary>
        private CdrFileInfo cdrFileInfo;
        /// <summary>
        /// Parallel to CdrExeList: entry i is the install shown under display name i.
        /// </summary>
        private List<InstalledCdrInfo> cdrInfoList;
        /// <summary>
        /// The worker whose results are still wanted; null between the reset in SetFileByFilePath
        /// and the next start.
        /// </summary>
        private Task _hdLoadTask;
        ImageSourceKind _hdPreviewState;
        string _cdrSvgPath;
        bool _isHdPreviewAvailable;
        ImageSource _thumbnailSource;
        string _cdrFileName;
        string _cdrFilePath;
        string _cdrVer;
        ObservableCollection<string> _cdrExeList;
        int _selectedCdrExeIdx;
        string _versionTextColor;
        System.Windows.Visibility _cannotOpenFileNoticeVisibility;
        Visibility _openPanelVisibility;
        bool _openFileByNewCdr = false;
        Brush _overlayBackground = Brushes.White;

        ObservableCollection<string> _fontsList = new ObservableCollection<string>();

        bool _isPinned = false;
        private bool _isTopmost = true;
    }
}
