using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using LordaFen.CdrUtils;
using LordaFen.Services;
using LordaFen.Utils;
using LordaFen.Utils.Naming;
using LordaFen.ViewModels.ToolUnits;
using DrareriaShared.UI.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;

/// <summary>
/// 导出工具首页视图模型：绑定导出范围 / 格式 / 像素来源 / 分辨率 / 命名规则 /
/// 保存位置。
/// </summary>
internal sealed partial class ExportViewModel : ViewModelBase
{
    private readonly StoreCatalogViewModel _storeCatalog;
    private readonly Dispatcher _dispatcher;
    private bool _isRefreshing;
    private bool _isNamingIntroVisible;
    private RelayCommand _dismissNamingIntroCommand;
    private RelayCommand _showNamingIntroCommand;
    private readonly IReadOnlyList<string> _formatOptions;
    private readonly IReadOnlyList<string> _exportRangeOptions;
    private string _selectedExportRange;
    private PageRangeMode _pageSelectionMode;
    private int _pageFrom;
    private int _pageTo;
    private RelayCommand _openPageRangeCommand;
    private string _selectedFormat;
    private readonly IReadOnlyList<string> _maxEdgeOptions;
    private string _selectedMaxEdge;
    private int _resolutionDpi;
    private string _defaultDirectory;
    private string _saveDirectory;
    private readonly ObservableCollection<string> _recentDirectories;
    private string _documentFileName;
    private NamingTemplateLibrary _namingLibrary;
    private NamingTemplate _naming;
    private readonly ObservableCollection<NamingTemplate> _namingTemplates;
    private string _activePerRunSegmentId;
    private ObservableCollection<PerRunRowViewModel> _perRunRows;
    private readonly Dictionary<string, string> _previewRawPaths;
    private RelayCommand _refreshOptionsCommand;
    private bool _isAdvancedExpanded;
    private bool _isRangeHelpOpen;
    private int _selectedCount;
    private RelayCommand _changeSaveDirectoryCommand;
    private RelayCommand _openNamingFormatCommand;
    private RelayCommand _exportCommand;

    public ExportViewModel()
    {
        _formatOptions = new List<string>
        {
            "JPG",
            "PNG",
            "TIFF"
        };

        _exportRangeOptions = new List<string>
        {
            "当前页（含启用图框）",
            "当前图框",
            "图框打印页（按图框分组）"
        };
        _selectedExportRange = "当前页（含启用图框）";
        _pageFrom = 1;
        _pageTo = 1;

        _selectedFormat = "JPG";

        _maxEdgeOptions = new List<string>
        {
            "300 像素",
            "2000 像素",
            "原大保存",
            "选项 4",
            "选项 5"
        };
        _selectedMaxEdge = "2000 像素";

        _resolutionDpi = 300;
        _saveDirectory = string.Empty;

        _recentDirectories = new ObservableCollection<string>();
        _namingTemplates = new ObservableCollection<NamingTemplate>();
        _perRunRows = new ObservableCollection<PerRunRowViewModel>();
        _previewRawPaths = new Dictionary<string, string>(StringComparer.Ordinal);
        ChangeSaveDirectoryCommand = new RelayCommand(ChangeSaveDirectory, false);
        OpenNamingFormatCommand = new RelayCommand(OpenNamingFormat, false);
        ExportCommand = new RelayCommand(Export, false);
        DismissNamingIntroCommand = new RelayCommand(DismissNamingIntro, false);
        ShowNamingIntroCommand = new RelayCommand(ShowNamingIntro, false);
        RefreshOptionsCommand = new RelayCommand(RefreshOptions, false);
        OpenPageRangeCommand = new RelayCommand(ShowExportRangePage, false);
        _dispatcher = Dispatcher.CurrentDispatcher;
        _storeCatalog = new StoreCatalogViewModel();
        _storeCatalog.AddLoadedHandler(OnStoreCatalogLoaded);

        // 引导计数为 0 时显示命名引导；其余本地设置也在这里统一读取
        DefaultDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        DocumentFileName = "未命名";
        NamingLibrary = ReadNamingLibrary();
        Naming = NamingLibrary.Current() ?? NamingTemplate.CreateDefault();
        LoadLocalSettings();
        RefreshExportPlanNamingPreview();
        ComputeNamingTemplates();
#if DEBUG
#else
        if (ReadNamingIntroCount() < 1)
        {
            IsNamingIntroVisible = true;
        }
#endif
    }

    #region 新手引导命令与互嵌开关

    public bool IsNamingIntroVisible
    {
        get { return _isNamingIntroVisible; }
        private set
        {
            if (_isNamingIntroVisible == value)
            {
                return;
            }

            _isNamingIntroVisible = value;
            RaisePropertyChanged(nameof(IsNamingIntroVisible));
        }
    }

    public bool IsDebugBuild
    {
        get
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }
    }

    public RelayCommand DismissNamingIntroCommand
    {
        get { return _dismissNamingIntroCommand; }
        private set { _dismissNamingIntroCommand = value; }
    }

    public RelayCommand ShowNamingIntroCommand
    {
        get { return _showNamingIntroCommand; }
        private set { _showNamingIntroCommand = value; }
    }

    #endregion

    #region 导出选项

    public IReadOnlyList<string> FormatOptions
    {
        get { return _formatOptions; }
    }

    public IReadOnlyList<string> ExportRangeOptions
    {
        get { return _exportRangeOptions; }
    }

    public string SelectedExportRange
    {
        get { return _selectedExportRange; }
        set
        {
            if (_selectedExportRange == value)
            {
                return;
            }

            _selectedExportRange = value;
            RaisePropertyChanged(nameof(SelectedExportRange));
            RaisePropertyChanged(nameof(IsPageRangeMode));
            RaisePropertyChanged(nameof(IsPageRangeVisible));
            RaisePropertyChanged(nameof(ExportRangeHint));
        }
    }

    public bool IsPageRangeMode
    {
        get { return _selectedExportRange != "当前页（含启用图框）"; }
    }

    public bool IsPageRangeVisible
    {
        get { return IsPageRangeMode; }
    }

    public string ExportRangeHint
    {
        get
        {
            if (_selectedExportRange == "当前图框")
            {
                return "按图框几何分组，对象挂在哪一页就归到该页";
            }

            if (_selectedExportRange == "图框打印页（按图框分组）")
            {
                return "CorelDRAW 当前选中范围内的页，保留选择顺序与间隔";
            }

            return "当前页及其启用的图框";
        }
    }

    public PageRangeMode PageSelectionMode
    {
        get { return _pageSelectionMode; }
        private set
        {
            if (_pageSelectionMode == value)
            {
                return;
            }

            _pageSelectionMode = value;
            RaisePropertyChanged(nameof(PageSelectionMode));
            RaisePropertyChanged(nameof(PageRangeSummary));
        }
    }

    public int PageFrom
    {
        get { return _pageFrom; }
        private set
        {
            if (_pageFrom == value)
            {
                return;
            }

            _pageFrom = value;
            RaisePropertyChanged(nameof(PageFrom));
            RaisePropertyChanged(nameof(PageRangeSummary));
        }
    }

    public int PageTo
    {
        get { return _pageTo; }
        private set
        {
            if (_pageTo == value)
            {
                return;
            }

            _pageTo = value;
            RaisePropertyChanged(nameof(PageTo));
            RaisePropertyChanged(nameof(PageRangeSummary));
        }
    }

    public string PageRangeSummary
    {
        get { return PageRangePlanner.Describe(PageSelectionMode, PageFrom, PageTo); }
    }

    public RelayCommand OpenPageRangeCommand
    {
        get { return _openPageRangeCommand; }
        private set { _openPageRangeCommand = value; }
    }

    public string SelectedFormat
    {
        get { return _selectedFormat; }
        set
        {
            _selectedFormat = value;
            RaisePropertyChanged(nameof(SelectedFormat));
            RaisePropertyChanged(nameof(CanExport));
        }
    }

    public IReadOnlyList<string> MaxEdgeOptions
    {
        get { return _maxEdgeOptions; }
    }

    public string SelectedMaxEdge
    {
        get { return _selectedMaxEdge; }
        set
        {
            _selectedMaxEdge = value;
            RaisePropertyChanged(nameof(SelectedMaxEdge));
        }
    }

    public int ResolutionDpi
    {
        get { return _resolutionDpi; }
        set
        {
            _resolutionDpi = value;
            RaisePropertyChanged(nameof(ResolutionDpi));
        }
    }

    public string DefaultDirectory
    {
        get { return _defaultDirectory; }
        private set { _defaultDirectory = value; }
    }

    public string SaveDirectory
    {
        get { return _saveDirectory; }
        set
        {
            _saveDirectory = value;
            RaisePropertyChanged(nameof(SaveDirectory));
            RaisePropertyChanged(nameof(IsSaveDirectoryEmpty));
        }
    }

    /// <summary>保存位置为空时为 true，由界面展示占位提示。</summary>
    public bool IsSaveDirectoryEmpty
    {
        get { return string.IsNullOrEmpty(SaveDirectory); }
    }

    public ObservableCollection<string> RecentDirectories
    {
        get { return _recentDirectories; }
    }

    public string DocumentFileName
    {
        get { return _documentFileName; }
        private set { _documentFileName = value; }
    }

    /// <summary>自定义命名模板列表（含当前模板）。</summary>
    public NamingTemplateLibrary NamingLibrary
    {
        get { return _namingLibrary; }
        private set { _namingLibrary = value; }
    }

    public NamingTemplate Naming
    {
        get { return _naming; }
        private set { _naming = value; }
    }

    public ObservableCollection<NamingTemplate> NamingTemplates
    {
        get { return _namingTemplates; }
    }

    public bool HasMultipleNamingTemplates
    {
        get { return _namingTemplates != null && _namingTemplates.Count > 1; }
    }

    public string SelectedNamingId
    {
        get { return Naming == null ? null : Naming.Id; }
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            if (Naming != null && Naming.Id == value)
            {
                return;
            }

            var target = _namingTemplates == null
                ? null
                : _namingTemplates.FirstOrDefault(template => template.Id == value);
            if (target == null)
            {
                return;
            }

            Naming = target;
            if (NamingLibrary != null)
            {
                NamingLibrary.CurrentId = target.Id;
            }

            SaveNamingLibrary();
            RefreshExportPlanNamingPreview();
            RaisePropertyChanged(nameof(SelectedNamingId));
            RaisePropertyChanged(nameof(NamingExample));
            RaisePropertyChanged(nameof(CanExport));
            RaisePropertyChanged(nameof(HasNamingExample));
        }
    }

    public string NamingExample
    {
        get
        {
            if (Naming == null)
            {
                return string.Empty;
            }

            return FileNameBuilder.Build(Naming, GetExportScope(), SampleFileStemForNamingPreview());
        }
    }

    public string ActivePerRunSegmentId
    {
        get { return _activePerRunSegmentId; }
        set
        {
            if (_activePerRunSegmentId == value)
            {
                return;
            }

            _activePerRunSegmentId = value;
            RaisePropertyChanged(nameof(ActivePerRunSegmentId));
        }
    }

    public bool HasNamingExample
    {
        get { return NamingExample.Length > 0; }
    }

    public ObservableCollection<PerRunRowViewModel> PerRunRows
    {
        get { return _perRunRows; }
        private set { _perRunRows = value; }
    }

    public bool HasPerRunRows
    {
        get { return _perRunRows.Count > 0; }
    }

    /// <summary>是否存在信息行。</summary>
    public bool HasInfoRows
    {
        get { return _perRunRows.Any(row => row.IsInfo); }
    }

    public RelayCommand RefreshOptionsCommand
    {
        get { return _refreshOptionsCommand; }
        private set { _refreshOptionsCommand = value; }
    }

    /// <summary>「保存路径」高级区段的展开状态，默认折叠。</summary>
    public bool IsAdvancedExpanded
    {
        get { return _isAdvancedExpanded; }
        set
        {
            _isAdvancedExpanded = value;
            RaisePropertyChanged(nameof(IsAdvancedExpanded));
        }
    }

    /// <summary>「导出内容范围」说明卡的开合状态，默认收起。</summary>
    public bool IsRangeHelpOpen
    {
        get { return _isRangeHelpOpen; }
        set
        {
            if (_isRangeHelpOpen == value)
            {
                return;
            }
            _isRangeHelpOpen = value;
            RaisePropertyChanged(nameof(IsRangeHelpOpen));
        }
    }

    #endregion

    #region 树摘要

    public int SelectedCount
    {
        get { return _selectedCount; }
        set
        {
            _selectedCount = value;
            RaisePropertyChanged(nameof(SelectedCount));
        }
    }

    #endregion

    #region 命令

    public RelayCommand ChangeSaveDirectoryCommand
    {
        get { return _changeSaveDirectoryCommand; }
        private set { _changeSaveDirectoryCommand = value; }
    }

    public RelayCommand OpenNamingFormatCommand
    {
        get { return _openNamingFormatCommand; }
        private set { _openNamingFormatCommand = value; }
    }

    public RelayCommand ExportCommand
    {
        get { return _exportCommand; }
        private set { _exportCommand = value; }
    }

    #endregion
}
