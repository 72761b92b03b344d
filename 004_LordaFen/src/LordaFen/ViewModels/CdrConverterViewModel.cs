/*
 * A WPF view model that keeps a list of CDR files, shows a filtered view of it, and converts the
 * checked files to a chosen CDR version. Every added file goes into a master list, and the bound
 * CdrFileItems collection is rebuilt from that list through the filter function at
 * FilterSelectedIndex. Starting a conversion captures the checked visible files into a batch and
 * switches the filter to show only that batch. It then converts the files one at a time on a
 * thread-pool task, attaching OnFileFinishedCvt to each. While a batch runs, _cvtFlg makes the
 * add, delete and start commands show a warning and return.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Policy;
using System.Windows;
using System.Xml.Linq;
using DrareriaCdrConvert;
using LordaFen.Common;
using SilverUtil.Models;

using SilverUtil.Utils;
using System.Threading.Tasks;
using LordaFen.Views;
using System.Windows.Controls;

using System.Linq;
using Newtonsoft.Json.Linq;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using System.Threading;
using SilverInvokeCppLib.SilverLog;

namespace LordaFen.ViewModels
{
    internal sealed partial class CdrConverterViewModel : ViewModelBase
    {
        // 文件列表
        private ObservableCollection<CdrFileViewModel> _cdrFileItems;
        /// <summary>
        /// The filtered view bound to the UI. It holds only the entries of _cdrFileItemsList that
        /// pass the current filter, so it is always a subset of that list.
        /// </summary>
        public ObservableCollection<CdrFileViewModel> CdrFileItems
        {
            get => _cdrFileItems;
            private set { _cdrFileItems = value; RaisePropertyChanged("CdrFileItems"); }
        }

        /// <summary>
        /// The master list of every added file, whatever the filter. FilterFilesCommandExecute
        /// rebuilds CdrFileItems from it.
        /// </summary>
        private List<CdrFileViewModel> _cdrFileItemsList = new List<CdrFileViewModel>();
        /// <summary>
        /// The files of the most recent conversion batch. isCvtedfilter tests membership here, and
        /// ConvertFiles walks this list.
        /// </summary>
        private List<CdrFileViewModel> _curCvtCdrFileItems = new List<CdrFileViewModel>();

        // 可用cdr版本
        private ObservableCollection<string> _availableVersions;
        public ObservableCollection<string> AvailableVersions
        {
            get => _availableVersions;
            private set { _availableVersions = value; RaisePropertyChanged("AvailableVersions"); }
        }

        /// <summary>
        /// Used as an index into AvailableVersions; initAvailableCdrVersion sets it to the last,
        /// newest entry.
        /// </summary>
        private int _selectedAvailableVerIdx = 0;
        /**
         * UI上组合项选到的cdr版本
         */
        public int SelectedAvailableVerIdx 
        {
            get => this._selectedAvailableVerIdx;
            set
            {
                this._selectedAvailableVerIdx = value;
                RaisePropertyChanged("SelectedAvailableVerIdx");
            }
        }

        private CdrVersion GetSelectedAvailableCdrVersion()
        {
            // An out-of-range index, such as -1 when the combo box has no selection, is reset to
            // the first version before the lookup.
            if (SelectedAvailableVerIdx < 0 || SelectedAvailableVerIdx >= AvailableVersions.Count) 
            {
                SelectedAvailableVerIdx = 0;
            }

           return CdrVersion.GetCdrVersionByVersionName(AvailableVersions[SelectedAvailableVerIdx]);
        }

        // 文件筛选项
        private ObservableCollection<string> _filterList;
        public ObservableCollection<string> FilterItemList
        {
            get => _filterList;
            private set { _filterList = value; RaisePropertyChanged("FilterItemList"); }
        }

        private int _filterSelectedIndex = 0;
        public int FilterSelectedIndex
        {
            get => _filterSelectedIndex;
            set { _filterSelectedIndex = value; RaisePropertyChanged("FilterSelectedIndex"); }
        }

        private Visibility _cdrFileItemListVisibility;
        public Visibility CdrFileItemsListVisibility
        {
            get => _cdrFileItemListVisibility;
            set { _cdrFileItemListVisibility = value; RaisePropertyChanged("CdrFileItemsListVisibility"); }
        }

        private Visibility _addFileNoticeVisibility;
        public Visibility AddFileNoticeVisibility
        {
            get => _addFileNoticeVisibility;
            set { _addFileNoticeVisibility = value; RaisePropertyChanged("AddFileNoticeVisibility"); }
        }


        /// <summary>
        /// Filter predicates paired by position with the FilterItemList entries, so
        /// FilterSelectedIndex selects both the label and the predicate.
        /// </summary>
        private List<Func<CdrFileViewModel, bool>> _filterFuncs;

        /**
        * 当前筛选条件筛选key
        */
        bool FilterKeyCheck(CdrFileViewModel cdrFileInfo)
        {

            // An out-of-range index is logged and every item is treated as passing, so a bad
            // selection shows all files instead of throwing.
            if (FilterSelectedIndex < 0 || FilterSelectedIndex >= _filterFuncs.Count)
            {
                SilverLog.WriteSystemLog(SilverLogLevel.warn, String.Format("筛选器错误, FilterSelectedIndex: {0}, FilterItemList个数: {1}",
                FilterSelectedIndex, _filterFuncs.Count), GlobalConst.JSERVICENAME);
                return true;
            }

            return _filterFuncs[FilterSelectedIndex](cdrFileInfo);
        }


        /// <summary>
        /// The display name of the attached CorelDRAW's version, or a fixed fallback name when it
        /// cannot be determined.
        /// </summary>
        public string CurrentCdrVersion { get; private set; }
        /**
         * 选择cdr文件命令
         */
        public RelayCommand SelectCdrFileCommand { get; private set; }

        /**
         * 全选命令
         */
        public RelayCommand SelectAllFilesCommand { get; private set; }

        /**
         * 开始l转换命令
         */
        public RelayCommand StartConvertFilesCommand { get; private set; }

        /**
         * 移除文件
         */
        public RelayCommand DeleteFilesCommand { get; private set; }

        /**
         * 筛选
         */
        public RelayCommand FilterFilesCommand { get; private set; }

        /**
         * 显示配置页
         */
        public RelayCommand ClickedSettingsCommand { get; private set; }


        /// <summary>
        /// True from the start of a batch until ConvertFiles has handled every file, or until
        /// StartConvert catches an exception. Add, delete and start refuse to run while it is set.
        /// </summary>
        private bool _cvtFlg = false;

        /// <summary>
        /// A one-slot semaphore, so only one file is version-checked and given its handler at a
        /// time.
        /// </summary>
        private SemaphoreSlim _addLock = new SemaphoreSlim(1, 1);

        /**
         * 构造函数
         */
        public CdrConverterViewModel()
        {
            // The commands are created first, and the filter predicates exist before AddFile can
            // be called through the messenger registration at the end.
            initCommand();
            CdrFileItems = new ObservableCollection<CdrFileViewModel>();
            initAvailableCdrVersion();
            initFilterItemList();

            if (AttachBridge.CdrApplication!= null)
            {
                // The version name comes from the attached application's major version. A major
                // with no matching CdrVersion leaves the name empty, so the fallback below
                // applies.
                var cdrVersion = CdrVersion.GetCdrVersionByVersionMajor(AttachBridge.CdrApplication.VersionMajor);
                if (cdrVersion != null)
                {
                    CurrentCdrVersion = cdrVersion.CdrVersionName;
                }
            }

            if (string.IsNullOrEmpty(CurrentCdrVersion))
            {
                CurrentCdrVersion = "CorelDRAW 64 Bit"; // 没有提取到版本号 没开cdr开发
            }

            // The list starts hidden behind the add-file notice until AddFile puts at least one
            // file in the master list.
            AddFileNoticeVisibility = Visibility.Visible;
            CdrFileItemsListVisibility = Visibility.Hidden;

            //增加文件(这里主要针对插件安装后二次打开文件)
            Common.ToolboxMessenger.Current.Register<List<string>>(this, "FileCvt_FileReopen", AddFile);
        }


        /**
         * 添加文件
         */
        private void AddFile(List<string> cdrFiles)
        {
            foreach(string file in cdrFiles)
            {
                // A file whose CdrFileViewModel cannot be created is logged and skipped, and the
                // rest of the batch is still added.
                try
                {
                    CdrFileViewModel cdrFileInfo = new CdrFileViewModel(file);
                    _cdrFileItemsList.Add(cdrFileInfo);
                    // A new file enters the master list unconditionally but appears on screen only
                    // if it passes the current filter.
                    if (FilterKeyCheck(cdrFileInfo))
                    {
                        CdrFileItems.Add(cdrFileInfo);
                    }
                } 
                catch(Exception ex)
                {
                    SilverLog.WriteSystemLog(SilverLogLevel.Error, file + "添加转换项错误:" + ex.Message, GlobalConst.JSERVICENAME);
                }
            }

            // The notice and the list swap visibility only once, the first time the master list is
            // non-empty.
            if (_cdrFileItemsList.Count != 0 && CdrFileItemsListVisibility != Visibility.Visible)
            {

                CdrFileItemsListVisibility = Visibility.Visible;
                AddFileNoticeVisibility = Visibility.Hidden;
            }

            // If a filter other than index 0 (MatchAll) is active, it is reset and the view
            // rebuilt, so all the newly added files become visible.
            if (FilterSelectedIndex != 0)
            {
                FilterSelectedIndex = 0;
                FilterFilesCommandExecute();
            }
        }

        /**
         * 初始化C命令C
         */
        private void initCommand()
        {
            SelectCdrFileCommand = new RelayCommand(SelectCdrFileCommandExecute);
            SelectAllFilesCommand = new RelayCommand(SelectAllFilesCommandExecute);
            StartConvertFilesCommand = new RelayCommand(StartConvertFilesCommandExecute);
            DeleteFilesCommand = new RelayCommand(DeleteFilesCommandExecute);
            FilterFilesCommand = new RelayCommand(FilterFilesCommandExecute);
            ClickedSettingsCommand = new RelayCommand(ClickedSettingsCommandExecute);
            
        }

        /**
         * 初始化可用cdr版本
         */
        private void initAvailableCdrVersion()
        {
            // Without an attached application, major version 18 is assumed, so all five versions
            // are offered.
            int versionMajor = AttachBridge.CdrApplication != null ? AttachBridge.CdrApplication.VersionMajor : 18;
            AvailableVersions = new ObservableCollection<string>();
            // Each version from 14 up to the host's major is offered. For example, a major of 16
            // gives three entries (14, 15 and 16) and a selected index of 2.
            if (versionMajor >= 14)
            {
                AvailableVersions.Add(CdrVersion.GetCdrVersionByVersionMajor(14).CdrVersionName);
            }
            if (versionMajor >= 15)
            {
                AvailableVersions.Add(CdrVersion.GetCdrVersionByVersionMajor(15).CdrVersionName);
            }
            if (versionMajor >= 16)
            {
                AvailableVersions.Add(CdrVersion.GetCdrVersionByVersionMajor(16).CdrVersionName);
            }
            if (versionMajor >= 17)
            {
                AvailableVersions.Add(CdrVersion.GetCdrVersionByVersionMajor(17).CdrVersionName);
            }
            if (versionMajor >= 18)
            {
                AvailableVersions.Add(CdrVersion.GetCdrVersionByVersionMajor(18).CdrVersionName);
            }
            SelectedAvailableVerIdx = AvailableVersions.Count - 1;
        }

        /**
         * 初始化筛选项
         */
        private void initFilterItemList()
        {
            _filterList = new ObservableCollection<string>
            {
                "筛选项1",
                "筛选项2",
                "筛选项3",
                "筛选项4",
                "筛选项5",
                "筛选项6",
                "筛选项7",
                "筛选项8",
                "筛选项9"
            };
            FilterSelectedIndex = 0;
            // The order must match the nine labels above. Index 4 is isCvtedfilter, which
            // StartConvertFilesCommandExecute selects by number.
            _filterFuncs = new List<Func<CdrFileViewModel, bool>>
            {
                MatchAll,
                MatchReady,
                MatchWorking,
                MatchSuccess,
                isCvtedfilter,
                MatchError,
                MatchFileError,
                MatchDataExceedingLimit,
                MatchChecked
            };
        }

        /**
         * 设置页
         */
        private void ClickedSettingsCommandExecute()
        {
            LordaFen.Views.CdrFileCvtSettingsView w = new CdrFileCvtSettingsView();
            w.ShowDialog();
        }


        /**
         * filter列表点击筛肄
         */
        private void FilterFilesCommandExecute()
        {
            // The view is cleared and refilled from the master list in master-list order.
            CdrFileItems.Clear();
            foreach(CdrFileViewModel info in _cdrFileItemsList)
            {
                if (FilterKeyCheck(info))
                {
                    CdrFileItems.Add(info);
                }
            }

        }

        /**
         * 移除文件
         */
        private void DeleteFilesCommandExecute()
        {
            if (_cvtFlg == true)
            {
                MessageBox.Show("请等待转换结束后操作!", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Walking backwards keeps removals from shifting the indexes not yet visited. Only
            // checked files that are currently visible are removed, from all three lists.
            for (int i = CdrFileItems.Count - 1; i >= 0; i--)
            {
                if (CdrFileItems[i].IsChecked)
                {
                    _cdrFileItemsList.Remove(CdrFileItems[i]);
                    _curCvtCdrFileItems.Remove(CdrFileItems[i]);
                    CdrFileItems.Remove(CdrFileItems[i]);
                }
            }
        }

        /**
         * 转换文件
         */
        private void StartConvertFilesCommandExecute()
        {
            if (_cvtFlg)
            {
                MessageBox.Show("请等待转换结束后操作!", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            List<CdrFileViewModel> curCvtFiles = new List<CdrFileViewModel>();
            // Only files that are visible under the current filter and checked are taken; checked
            // files hidden by the filter are ignored.
            foreach (CdrFileViewModel file in CdrFileItems)
            {
                if (file.IsChecked)
                {
                    curCvtFiles.Add(file);
                }
            }

            if (curCvtFiles.Count == 0)
            {
                MessageBox.Show("请勾选转换项!", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                _cvtFlg = false;
                return;
            }
            // The previous batch is dropped, so filter 4 afterwards shows only this run's files.
            _curCvtCdrFileItems.Clear();
            _cvtFlg = true;
            
            foreach(CdrFileViewModel file in curCvtFiles)
            {
                // Each file is put into its checking state and unchecked, so a later start does
                // not pick it up again by accident.
                file.SetCheckingState();
                file.IsChecked = false;
                _curCvtCdrFileItems.Add(file);
            }


            // Switches to filter 4 (isCvtedfilter) and rebuilds, so the view shows exactly this
            // batch while it converts.
            FilterSelectedIndex = 4;
            FilterFilesCommandExecute();
            BusyIndicator.Show("转换中...");
            // The conversion runs on a thread-pool task. StartConvert hides the busy indicator
            // when that task ends.
            Task.Run(StartConvert);
        }


        /**
         * 逐个转换文件
         */
        private async Task ConvertFiles()
        {
            // Files are handled strictly in sequence: each version check is awaited before the
            // next file starts.
            foreach (CdrFileViewModel file in _curCvtCdrFileItems)
            {
                await _addLock.WaitAsync();
                try
                {
                    await file.CheckCvtVersionAsync(GetSelectedAvailableCdrVersion());
                    // The handler is attached after the version check has been awaited.
                    file.AddFinishedHandler(new FileFinishedCvtHandler(OnFileFinishedCvt));
                } 
                finally
                {
                    _addLock.Release();
                }
            }

            // The flag is cleared once every file in the batch has been checked and given its
            // handler.
            _cvtFlg = false;
        }

        /**
         * 开始转
         */
        private async Task StartConvert()
        {
            try
            {
                await ConvertFiles();
            }
            catch (Exception ex)
            {
                // Any exception ends the batch: the flag is cleared so the commands work again,
                // and the finally block below still hides the indicator.
                SilverLog.WriteSystemLog(SilverLogLevel.Error, "开始转换异常" + ex.Message, GlobalConst.JSERVICENAME);
                _cvtFlg = false;
            }
            finally
            {
                BusyIndicator.Hide();
            }
        }

        /**
         * 单个文件转换完成
         */
        private void OnFileFinishedCvt(object source, EventArgs e)
        {
            CdrFileViewModel file = source as CdrFileViewModel;
            if (file == null)
            {
                return;
            }

            // A finished file that no longer matches the active filter leaves the visible list but
            // stays in the master list.
            if (FilterKeyCheck(file) == false)
            {
                this.CdrFileItems.Remove(file);
            }
        }

        bool isCvtedfilter(CdrFileViewModel c)
        {
            return _curCvtCdrFileItems.Contains(c);
        }

        /**
         * 全选
         */
        private void SelectAllFilesCommandExecute()
        {
            // The command toggles. If any visible file is unchecked, all visible files are
            // checked; otherwise all are unchecked. An empty list counts as all checked, so
            // nothing changes.
            bool isAllChecked = true;

            foreach (CdrFileViewModel file in CdrFileItems)
            {
                if (!file.IsChecked)
                {
                    isAllChecked = false;
                    break;
                }
            }

            if (isAllChecked == false)
            {
                foreach (CdrFileViewModel file in CdrFileItems)
                {
                    file.IsChecked = true;
                }
                return;
            }


            foreach (CdrFileViewModel file in CdrFileItems)
            {
                file.IsChecked = false;
            }
        }

        /**
         * 打开文件
         */
        private void SelectCdrFileCommandExecute()
        {
            if (_cvtFlg == true)
            {
                MessageBox.Show("请等待转换结束后操作!", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try 
            {
                // A multi-select dialog limited to .cdr files. The chosen paths go to AddFile, the
                // same path messenger reopen requests take.
                Microsoft.Win32.OpenFileDialog pDialog = new Microsoft.Win32.OpenFileDialog();

                pDialog.Title = "选择转换文件";
                pDialog.Filter = "cdr file (*.cdr)|*.cdr";
                pDialog.Multiselect = true;

                if (pDialog.ShowDialog() == true)
                {
                    string[] files = pDialog.FileNames;
                    AddFile(files.ToList<string>());
                }
            }
            catch(Exception e)
            {
                // Any exception from the dialog is shown to the user, and no files are added.
                MessageBox.Show(e.Message, "OpenFileDialog Error!", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }
    }
}
