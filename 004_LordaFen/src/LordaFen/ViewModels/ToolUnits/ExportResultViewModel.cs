/*
 * Tracks a batch export as a list of result rows plus a phase, and turns them into progress,
 * status and summary values for binding. The code running the batch reports each row by index
 * through MarkRunning, MarkDone and MarkFailed, may call BeginCancel, and ends with Finish.
 * BeginRetry puts the model back into Running for another pass. Counts and percentages are not
 * stored; they are recomputed from the rows' states on every read, and NotifyProgress and the
 * Phase setter raise change notifications so bound views re-read them. The folder, back, retry and
 * reveal commands only raise events; this class does nothing beyond raising them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace LordaFen.ViewModels.ToolUnits
{
    /// <summary>
    /// 出图执行/结果页的 ViewModel：批量生成的进度与生成详情。
    /// </summary>
    public sealed class ExportResultViewModel : ObservableObject
    {
        private ObservableCollection<ExportResultRowViewModel> _rows;
        private string _sizeColumnHeader = StringTable.bgg(-533141719);
        private int _total;
        private ExportPhase _phase;
        private string _outputDirectory;
        private RelayCommand _cancelCommand;
        private RelayCommand _openFolderCommand;
        private RelayCommand _backToSettingsCommand;
        private RelayCommand _retryFailedCommand;
        private RelayCommand<ExportResultRowViewModel> _revealCommand;
        /// <summary>
        /// Set only by BeginCancel and cleared only by BeginRetry; other code can read it through
        /// CancelRequested but cannot write it.
        /// </summary>
        private bool _cancelRequested;
        private string _elapsedText = string.Empty;

        public event Action OpenFolderRequested;
        public event Action BackRequested;
        public event Action RetryRequested;
        public event Action<string> RevealRequested;

        /// <summary>
        /// The incoming list is copied into a new collection, so later adds or removes on the
        /// caller's list do not change Rows, although the row objects themselves are shared. A null
        /// list gives an empty collection and a Total of 0, and Total is taken only here and never
        /// updated.
        /// </summary>
        public ExportResultViewModel(IList<ExportResultRowViewModel> rows, string outputDirectory)
        {
            Rows = new ObservableCollection<ExportResultRowViewModel>();
            if (rows != null)
            {
                foreach (ExportResultRowViewModel row in rows)
                {
                    Rows.Add(row);
                }
            }
            Total = Rows.Count;
            OutputDirectory = outputDirectory ?? string.Empty;
            // The commands must exist before Phase first changes, because the Phase setter calls
            // RaiseCanExecuteChanged on CancelCommand and RetryFailedCommand. The constructor
            // never sets Phase, so this order holds.
            CancelCommand = new RelayCommand(BeginCancel, CanCancel);
            OpenFolderCommand = new RelayCommand(OpenFolder);
            BackToSettingsCommand = new RelayCommand(BackToSettings);
            RetryFailedCommand = new RelayCommand(RetryFailed, CanRetryFailed);
            RevealCommand = new RelayCommand<ExportResultRowViewModel>(RevealRow);
        }

        public ObservableCollection<ExportResultRowViewModel> Rows
        {
            get { return _rows; }
            private set { _rows = value; }
        }

        public string SizeColumnHeader
        {
            get { return _sizeColumnHeader; }
            set { _sizeColumnHeader = value; }
        }

        public int Total
        {
            get { return _total; }
            private set { _total = value; }
        }

        /// <summary>当前阶段；每次变更都会通知派生属性并刷新命令可用性。</summary>
        public ExportPhase Phase
        {
            get { return _phase; }
            private set
            {
                // An unchanged value returns before any notification, so BeginRetry on a model
                // that is already Running raises nothing from here.
                if (_phase == value)
                {
                    return;
                }
                _phase = value;
                RaisePropertyChanged(StringTable.bgg(-533084769));
                RaisePropertyChanged(StringTable.bgg(-533084705));
                RaisePropertyChanged(StringTable.bgg(-533084789));
                RaisePropertyChanged(StringTable.bgg(-533084721));
                RaisePropertyChanged(StringTable.bgg(-533084552));
                RaisePropertyChanged(StringTable.bgg(-533084568));
                RaisePropertyChanged(StringTable.bgg(-533084584));
                RaisePropertyChanged(StringTable.bgg(-533153043));
                RaisePropertyChanged(StringTable.bgg(-533084623));
                // CanCancel and CanRetryFailed both read Phase, so their buttons re-query
                // availability after every phase change.
                CancelCommand.RaiseCanExecuteChanged();
                RetryFailedCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsRunning
        {
            get { return _phase == ExportPhase.Running; }
        }

        public bool IsCancelling
        {
            get { return _phase == ExportPhase.Cancelling; }
        }

        /// <summary>批量执行已结束。</summary>
        public bool IsDone
        {
            get { return _phase == ExportPhase.Done; }
        }

        public bool CanClose
        {
            get { return _phase == ExportPhase.Done; }
        }

        public bool IsNotDone
        {
            get { return !IsDone; }
        }

        public string CancelButtonText
        {
            get
            {
                if (!IsCancelling)
                {
                    return StringTable.bgg(-533084638);
                }
                return StringTable.bgg(-533084625);
            }
        }

        /// <summary>是否存在失败行。</summary>
        public bool HasFailure
        {
            get { return FailedCount > 0; }
        }

        /// <summary>已结束、无失败行且至少有一条已结算。</summary>
        public bool IsSuccess
        {
            // The SettledCount check keeps an empty batch, or one where no row ever settled, from
            // counting as a success.
            get { return IsDone && FailedCount == 0 && SettledCount > 0; }
        }

        /// <summary>首条失败行的编号与错误文本。</summary>
        public string FirstErrorText
        {
            get
            {
                // Rows are scanned in list order, so the earliest failed row by position is
                // reported, not the first one to fail in time. An empty ErrorText is replaced with
                // a fallback text.
                foreach (ExportResultRowViewModel t in Rows)
                {
                    if (t.IsFailed)
                    {
                        return StringTable.bgg(-533141849) + t.IndexText + StringTable.bgg(-533084642) + (string.IsNullOrEmpty(t.ErrorText) ? StringTable.bgg(-533083307) : t.ErrorText);
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>已结算条数（完成 + 失败）。</summary>
        public int SettledCount
        {
            get
            {
                // Walks every row on each read, and DoneCount, ProgressPercent and StatusText call
                // it again, so each read costs time in proportion to the row count. A row counts
                // once, whether Done or Failed, and pending or running rows are not counted.
                int count = 0;
                foreach (ExportResultRowViewModel row in Rows)
                {
                    if (row.IsDone || row.IsFailed)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        public int FailedCount
        {
            get
            {
                int count = 0;
                foreach (ExportResultRowViewModel row in Rows)
                {
                    if (row.IsFailed)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        public int DoneCount
        {
            // Each row has a single state, so this equals the number of rows in the Done state.
            // For example, with 6 rows done and 2 failed: settled is 8, failed is 2 and done is 6.
            get { return SettledCount - FailedCount; }
        }

        public string OutputDirectory
        {
            get { return _outputDirectory; }
            private set { _outputDirectory = value; }
        }

        // 已完成行：通过 RevealRequested 交出该行输出文件的完整路径。
        private void RevealRow(ExportResultRowViewModel row)
        {
            // Only rows that finished successfully can be revealed. Pending, running or failed
            // rows and a null command parameter are ignored.
            if (row == null || !row.IsDone)
            {
                return;
            }
            // Copying the event to a local before the null check means a handler removed between
            // the check and the call cannot cause a null reference. The other event raisers below
            // follow the same pattern.
            Action<string> revealRequested = RevealRequested;
            if (revealRequested != null)
            {
                // When the constructor received a null directory, OutputDirectory is empty and
                // Path.Combine returns FileName alone.
                revealRequested(Path.Combine(OutputDirectory, row.FileName));
            }
        }

        /// <summary>失败重试开始：清除取消请求并回到执行阶段。</summary>
        public void BeginRetry()
        {
            // The flag is cleared before the phase switch. The setter then raises notifications
            // and re-evaluates Cancel (now enabled) and Retry (now disabled).
            CancelRequested = false;
            Phase = ExportPhase.Running;
            RaisePropertyChanged(StringTable.bgg(-533084659));
        }

        /// <summary>是否已请求取消。</summary>
        public bool CancelRequested
        {
            get { return _cancelRequested; }
            private set { _cancelRequested = value; }
        }

        /// <summary>状态栏一行文案。</summary>
        public string StatusText
        {
            get
            {
                if (IsCancelling)
                {
                    return StringTable.bgg(-533084441);
                }
                if (IsRunning)
                {
                    // Shows the position of the row in progress as SettledCount + 1, capped at
                    // Total. With Total 10 and 3 settled it shows 4 of 10; with all 10 settled but
                    // the phase still Running it shows 10, not 11.
                    return StringTable.bgg(-533084470) + (SettledCount + 1 > Total ? Total : SettledCount + 1).ToString() + StringTable.bgg(-533175039) + Total.ToString() + StringTable.bgg(-533084487);
                }
                // Any phase other than Running or Cancelling gets the summary with DoneCount. The
                // failure part is appended only when FailedCount is above zero.
                return StringTable.bgg(-533110300) + DoneCount.ToString() + StringTable.bgg(-533104541) + (FailedCount > 0 ? StringTable.bgg(-533173238) + FailedCount.ToString() + StringTable.bgg(-533084506) : string.Empty);
            }
        }

        /// <summary>进度百分比（0..100）：按已结算条数占总量计算。</summary>
        public double ProgressPercent
        {
            get
            {
                if (Total > 0)
                {
                    // With 3 of 8 rows settled the result is 3 × 100 / 8 = 37.5. The Total > 0
                    // guard returns 0 for an empty batch instead of dividing by zero.
                    return (double)SettledCount * 100.0 / (double)Total;
                }
                return 0.0;
            }
        }

        /// <summary>耗时文案，由 Finish 写入。</summary>
        public string ElapsedText
        {
            get { return _elapsedText; }
            private set
            {
                if (_elapsedText == value)
                {
                    return;
                }
                // Null is stored as an empty string. The equality check above runs on the raw
                // value, before this conversion.
                _elapsedText = value ?? string.Empty;
                RaisePropertyChanged(StringTable.bgg(-533084521));
            }
        }

        /// <summary>某行开始执行。</summary>
        public void MarkRunning(int index)
        {
            // An index outside Rows makes RowAt return null. All three Mark methods then silently
            // do nothing.
            ExportResultRowViewModel row = RowAt(index);
            if (row == null)
            {
                return;
            }
            row.State = ExportRowState.Running;
            NotifyProgress();
        }

        /// <summary>某行导出成功：记录文件大小与缩略图。</summary>
        public void MarkDone(int index, string filePath)
        {
            ExportResultRowViewModel row = RowAt(index);
            if (row == null)
            {
                return;
            }
            row.State = ExportRowState.Done;
            // Size and thumbnail are read from disk at this moment. If the file is missing, the
            // size becomes the -1 sentinel, shown with the same text a failed row gets, and the
            // thumbnail is null, but the row still counts as done.
            row.FileSizeText = FormatSize(TryGetFileSize(filePath));
            row.Thumbnail = LoadThumbnail(filePath);
            // Clears any error left from an earlier failed attempt, so a row that succeeds on
            // retry no longer shows the old reason.
            row.ErrorText = string.Empty;
            NotifyProgress();
        }

        /// <summary>某行导出失败：记录失败原因，清空缩略图。</summary>
        public void MarkFailed(int index, string reason)
        {
            ExportResultRowViewModel row = RowAt(index);
            if (row == null)
            {
                return;
            }
            row.State = ExportRowState.Failed;
            // A null reason is stored as empty, and FirstErrorText then shows its fallback text
            // for this row.
            row.ErrorText = reason ?? string.Empty;
            row.FileSizeText = StringTable.bgg(-533173245);
            row.Thumbnail = null;
            NotifyProgress();
        }

        /// <summary>执行中请求取消。</summary>
        public void BeginCancel()
        {
            // Only a running batch can be cancelled. A second press during Cancelling, or any call
            // after Done, is ignored.
            if (_phase != ExportPhase.Running)
            {
                return;
            }
            CancelRequested = true;
            Phase = ExportPhase.Cancelling;
        }

        /// <summary>批量结束：进入 Done 阶段并写入耗时。</summary>
        public void Finish(TimeSpan elapsed)
        {
            Phase = ExportPhase.Done;
            // Elapsed time is shown only from one second up: 0.8 s gives an empty text, while
            // 12.34 s gives the seconds formatted between a prefix and a suffix.
            ElapsedText = (elapsed.TotalSeconds >= 1.0) ? StringTable.bgg(-533084539) + elapsed.TotalSeconds.ToString(StringTable.bgg(-533121961)) + StringTable.bgg(-533084304) : string.Empty;
            RaisePropertyChanged(StringTable.bgg(-533153043));
        }

        public RelayCommand CancelCommand
        {
            get { return _cancelCommand; }
            private set { _cancelCommand = value; }
        }

        public RelayCommand OpenFolderCommand
        {
            get { return _openFolderCommand; }
            private set { _openFolderCommand = value; }
        }

        public RelayCommand BackToSettingsCommand
        {
            get { return _backToSettingsCommand; }
            private set { _backToSettingsCommand = value; }
        }

        public RelayCommand RetryFailedCommand
        {
            get { return _retryFailedCommand; }
            private set { _retryFailedCommand = value; }
        }

        public RelayCommand<ExportResultRowViewModel> RevealCommand
        {
            get { return _revealCommand; }
            private set { _revealCommand = value; }
        }

        private ExportResultRowViewModel RowAt(int index)
        {
            // The bounds check turns any out-of-range index, including negative ones, into null
            // instead of an exception.
            if (index < 0 || index >= Rows.Count)
            {
                return null;
            }
            return Rows[index];
        }

        /// <summary>
        /// Called after every row state change. The retry command is re-queried here because
        /// FailedCount may have changed without any change of phase.
        /// </summary>
        private void NotifyProgress()
        {
            RaisePropertyChanged(StringTable.bgg(-533084291));
            RaisePropertyChanged(StringTable.bgg(-533084334));
            RaisePropertyChanged(StringTable.bgg(-533119997));
            RaisePropertyChanged(StringTable.bgg(-533153043));
            RaisePropertyChanged(StringTable.bgg(-533084350));
            RaisePropertyChanged(StringTable.bgg(-533084364));
            RaisePropertyChanged(StringTable.bgg(-533084568));
            RaisePropertyChanged(StringTable.bgg(-533084373));
            RetryFailedCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Returns -1 as a sentinel when the path is null or empty, the file does not exist, or
        /// reading its length throws.
        /// </summary>
        private static long TryGetFileSize(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    return -1L;
                }
                return new FileInfo(filePath).Length;
            }
            catch
            {
                return -1L;
            }
        }

        /// <summary>
        /// Sizes fall into three bands with thresholds 1024 and 1048576 (1024 × 1024). For example,
        /// 500 gives "500" with a byte suffix, 1536 gives 1536 / 1024.0 = 1.5 before formatting,
        /// and 3145728 gives 3 in the top band. Negative input returns the same text MarkFailed
        /// uses.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 0L)
            {
                return StringTable.bgg(-533173245);
            }
            if (bytes < 1024L)
            {
                return bytes.ToString() + StringTable.bgg(-533084386);
            }
            if (bytes < 1048576L)
            {
                return (bytes / 1024.0).ToString(StringTable.bgg(-533184019)) + StringTable.bgg(-533084411);
            }
            return (bytes / 1048576.0).ToString(StringTable.bgg(-533121961)) + StringTable.bgg(-533084173);
        }

        /// <summary>
        /// DecodePixelWidth decodes the image at 96 pixels wide, with height scaled to match, which
        /// keeps memory small. BitmapCacheOption.OnLoad reads the whole file during EndInit, so the
        /// file is not held open afterwards. Freeze makes the image read-only so it can be used
        /// from other threads. Any failure, including a relative path rejected by the absolute Uri,
        /// yields null.
        /// </summary>
        private static ImageSource LoadThumbnail(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    return null;
                }
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(filePath, UriKind.Absolute);
                image.DecodePixelWidth = 96;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }

        private bool CanCancel()
        {
            return Phase == ExportPhase.Running;
        }

        private void OpenFolder()
        {
            Action handler = OpenFolderRequested;
            if (handler != null)
            {
                handler();
            }
        }

        private void BackToSettings()
        {
            Action handler = BackRequested;
            if (handler != null)
            {
                handler();
            }
        }

        private void RetryFailed()
        {
            Action handler = RetryRequested;
            if (handler != null)
            {
                handler();
            }
        }

        private bool CanRetryFailed()
        {
            // Both conditions are required, so retry stays unavailable while rows are still
            // running or a cancel is in progress.
            return FailedCount > 0 && Phase == ExportPhase.Done;
        }
    }
}
