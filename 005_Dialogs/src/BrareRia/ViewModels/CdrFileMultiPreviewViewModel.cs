/*
 * Shows several CDR files side by side. For each given path it builds a
 * CdrFileMultiPreviewItemViewModel, shares one list of installed CorelDRAW versions among them,
 * and exposes them through CdrFileInfoList. The fonts of all items are gathered into one list and
 * checked by GetInfoUtil.CheckLackFonts on a background task. When an item raises its show event,
 * the name from its event args goes to each callback added through AddFileChangedHandler. The
 * column count is read from PreviewSettingsStore at construction and again on each change the
 * store reports, and is always clamped to 4 to 20.
 */
namespace BrareRia.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;
    using System.Windows;
    using Prism.Commands;
    using Prism.Mvvm;
    using SilverUtil.Models;
    using SilverUtil.SilverHttpUtil;
    using Dialogs;

    internal sealed class CdrFileMultiPreviewViewModel : BindableBase
    {
        public CdrFileMultiPreviewViewModel(List<string> filePaths)
        {
            InitPrismCommands();
            SetFilesByFilePathList(filePaths);
            // Assigned through the property setter so this first value is clamped like every later
            // update.
            ItemColumnCount = PreviewSettingsStore.GetPreview().ColumnCount;
            // 选项更改，更新视图；
            PreviewSettingsStore.AddPreviewChangedHandler(new ResultHandler(UpdateItemColumnCountValue));
        }

        private void InitPrismCommands()
        {
            SettingsCommand = new DelegateCommand(OnSettings);
            CloseWindowCommand = new DelegateCommand<Window> (OnClose);
        }

        private void OnClose(Window window)
        {
            window?.Close();
        }

        /// <summary>
        /// Shared by the constructor and ReloadFilePaths. FilePaths must be set before
        /// SetCdrFileByFilePaths runs, because that method iterates it.
        /// </summary>
        private void SetFilesByFilePathList(List<string> filePaths)
        {
            FilePaths = filePaths;
            SetCdrFileByFilePaths();
        }
        public void ReloadFilePaths(List<string> filePaths)
        {
            SetFilesByFilePathList(filePaths);
        }

        public List<string> FilePaths { get; private set; }

        private void UpdateItemColumnCountValue(object sender, PreviewSettingsEventArgs args)
        {
            ItemColumnCount = args.GetSettings().ColumnCount;
        }
        private void OnSettings()
        {
            MultiPreviewSettingsWindow window = new MultiPreviewSettingsWindow();
            window.ShowDialog();
        }
        /// <summary>
        /// Rebuilds the item list for the current FilePaths and resets the selection to the first
        /// item.
        /// </summary>
        private void SetCdrFileByFilePaths()
        {
            // Queried once per rebuild and passed to every item.
            List<InstalledCdrInfo> cdrExeList = InstalledCdrInfo.GetAllInstalledInfo();
            // The collection is created once and afterwards only cleared. A reload therefore keeps
            // the same bound instance, and the view gets Clear and Add notifications instead of a
            // property change.
            if (CdrFileInfoList == null)
            {
                CdrFileInfoList = new ObservableCollection<CdrFileMultiPreviewItemViewModel>();
            }
            else
            {
                CdrFileInfoList.Clear();
            }

            List<string> fontList = new List<string>();
            
            foreach (string filePath in FilePaths)
            {
                CdrFileMultiPreviewItemViewModel item = new CdrFileMultiPreviewItemViewModel(filePath, cdrExeList);
                // Each item's show event ends in SwitchModuleInMainPage, which forwards the name
                // to this view model's subscribers.
                item.AddShowItemHandler(new StatusChangedHandler(SwitchModuleInMainPage));
                // Fonts from all files are appended without removing duplicates, so a font used by
                // three files appears three times.
                fontList.AddRange(item.Fonts);
                CdrFileInfoList.Add(item);
            }

            // Not awaited: the rebuild returns at once and the font check runs on the thread pool.
            Task.Run(() => GetInfoUtil.CheckLackFonts(fontList));
            // Set to 0 even when FilePaths is empty, so the index can be 0 with no items.
            SelectedCdrFileIdx = 0;
        }
        /// <summary>
        /// Multicast delegate: each AddFileChangedHandler call adds one target and each
        /// RemoveFileChangedHandler call removes one.
        /// </summary>
        private Action<string> SwitchModuleInMainPageCallbackAction;

        public void AddFileChangedHandler(Action<string> callbackAction)
        {
            SwitchModuleInMainPageCallbackAction += callbackAction;
        }
        public void RemoveFileChangedHandler(Action<string> callbackAction)
        {
            SwitchModuleInMainPageCallbackAction -= callbackAction;
        }
        private void SwitchModuleInMainPage(object sender, WindowEventArgs args)
        {
            SwitchModuleInMainPageCallbackAction?.Invoke(args.GetName());
        }

        private ObservableCollection<CdrFileMultiPreviewItemViewModel> _cdrFileInfoList;
        public ObservableCollection<CdrFileMultiPreviewItemViewModel> CdrFileInfoList
        {
            get
            {
                return _cdrFileInfoList;
            }
            private set
            {
                _cdrFileInfoList = value;
                RaisePropertyChanged(nameof(CdrFileInfoList));
            }
        }


        private int _selectedCdrFileIdx = 0;
        public int SelectedCdrFileIdx
        {
            get
            {
                return _selectedCdrFileIdx;
            }
            set
            {
                _selectedCdrFileIdx = value;
                RaisePropertyChanged(nameof(SelectedCdrFileIdx));
            }
        }

        private int _itemColumnCount;
        public int ItemColumnCount
        {
            get
            {
                return _itemColumnCount;

            }
            set
            {
                // Clamps the value to 4 through 20. For example, 2 is stored as 4, 25 as 20, and 7
                // stays 7.
                int columnCount = value;
                if (columnCount < 4)
                    columnCount = 4;
                if (columnCount > 20)
                    columnCount = 20;
                _itemColumnCount = columnCount;
                RaisePropertyChanged(nameof(ItemColumnCount));
            }
        }

        private bool _isPinned = false;
        public bool IsPinned
        {
            get { return _isPinned; }
            set
            {
                _isPinned = value;
                RaisePropertyChanged(nameof(IsPinned));
            }
        }

        private bool _isTopmost = true;
        public bool IsTopmost
        {
            get => _isTopmost;
            set
            {
                _isTopmost = value;
                RaisePropertyChanged(nameof(IsTopmost));
            }
        }

        public DelegateCommand SettingsCommand { get; private set; }

        public DelegateCommand<Window> CloseWindowCommand { get; private set; }
    }

}
