/*
 * Gathers uncompressed .cdr files into a list, marks the ones the chosen target version makes
 * unnecessary, and converts the rest one at a time through CdrConversionService. AddFiles filters
 * and de-duplicates paths, and UpdateOutputNameAndWarning re-marks and re-sorts the list whenever
 * a file changes or the target changes. ExecuteStart snapshots the chosen target and collision
 * action, creates a cancellation source and starts RunConversion. Each file runs on a worker via
 * ConvertFileAsync, while progress reports come back on the calling context. IsConverting gates
 * every command and list edit until the run ends, after which the result text goes to registered
 * completion callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrareriaCdrConvert.Convert;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.ViewModels
{
    /// <summary>
    /// 圧縮していない CDR ファイルをまとめて変換する機能の ViewModel。
    /// </summary>
    internal sealed class CdrConvertViewModel : BindableBase
    {
        /// <summary>
        /// One service instance serves every file of every run.
        /// </summary>
        private readonly CdrConversionService _conversionService = new CdrConversionService();
        /// <summary>
        /// Exists only while a run is active; RunConversion disposes it and sets it to null in its
        /// finally block, so ExecuteCancel does nothing between runs.
        /// </summary>
        private CancellationTokenSource _cancellation;
        private TargetVersion _selectedTarget;
        private CollisionOption _selectedCollision;
        private bool _isConverting;
        private string _progressTitle = ResourceStrings.fqv(-1226053250);
        private string _progressFileName = string.Empty;
        private string _progressPhase = string.Empty;
        private int _progressFilePercent;
        private int _progressBatchPercent;
        private bool _isProgressVisible;

        /// <summary>
        /// Invoked with the result text after a run, through AddCompletionCallback and
        /// RemoveCompletionCallback.
        /// </summary>
        private event Action<string> _conversionCompleted;

        /// <summary>
        /// Files is created by its initializer before this body runs, so the SelectedTarget setter
        /// below can walk it while it is still empty.
        /// </summary>
        public CdrConvertViewModel()
        {
            AddFilesCommand = new DelegateCommand(ExecuteAddFiles, CanAddFiles);
            RemoveFileCommand = new DelegateCommand<CdrFileItemViewModel>(ExecuteRemoveFile, CanRemoveFile);
            ClearFilesCommand = new DelegateCommand(ExecuteClearFiles, CanClearFiles);

            StartCommand = new DelegateCommand(ExecuteStart, CanStart);
            CancelCommand = new DelegateCommand(ExecuteCancel, CanCancel);

            // ---- 変換先バージョン ----
            TargetVersions = new ObservableCollection<TargetVersion>(BuildTargetVersions());
            // With no offered targets SelectedTarget stays null, and ExecuteStart then returns
            // without converting.
            SelectedTarget = TargetVersions.Count > 0 ? TargetVersions[0] : null;

            // ---- 同名ファイルが既にある場合の動作 ----
            Collisions = new ObservableCollection<CollisionOption>
            {
                new CollisionOption(CdrVersion2.Overwrite, "上書きする", "既にある時は、中身を置き換えて上書きします。"),
                new CollisionOption(CdrVersion2.Skip, "その時は変換しない", "既にある時は、そのファイルの変換を行いません。"),
                new CollisionOption(CdrVersion2.AddSequence, "末尾に \"～n\" と付ける", "ABC.cdr が既にある時は、ABC～1.cdr のように付けて保存します。"),
            };
            // Overwrite is the first entry, so it is the default action.
            SelectedCollision = Collisions[0];
        }

        /// <summary>変換対象ファイルの一覧</summary>
        public ObservableCollection<CdrFileItemViewModel> Files { get; } = new ObservableCollection<CdrFileItemViewModel>();

        public DelegateCommand AddFilesCommand { get; private set; }
        public DelegateCommand<CdrFileItemViewModel> RemoveFileCommand { get; private set; }
        public DelegateCommand ClearFilesCommand { get; private set; }
        public DelegateCommand StartCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }

        // ---- 1: ファイル選択ダイアログ ----

        /// <summary>
        /// 「追加」ボタンを押した時の動作。
        /// ファイル選択ダイアログで複数のファイルを選んで追加する。
        /// </summary>
        private void ExecuteAddFiles()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "変換してCDR 2800の互換性を上げたいファイル（zip圧縮していないCDR）を選択";
            dialog.Filter = "CorelDRAW ファイル(*.cdr;*.cmx)|*.cdr;*.cmx|すべてのファイル(*.*)|*.*";
            dialog.Multiselect = true;

            // ダイアログをキャンセルしたときは何もしない
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            AddFiles(dialog.FileNames);
        }

        /// <summary>
        /// ダイアログやドラッグ＆ドロップから渡されたファイルを一覧に追加する。
        /// </summary>
        public void AddFiles(IEnumerable<string> paths)
        {
            // A null sequence adds nothing and does not refresh the list or commands.
            if (paths == null)
            {
                return;
            }

            // 既に追加済みのファイルは二重に入れない。
            HashSet<string> already = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The set is seeded with paths already listed, and it also catches repeats within this
            // same call; the comparison ignores case, so C:\A.cdr and c:\a.CDR count as one file.
            foreach (CdrFileItemViewModel existing in Files)
            {
                already.Add(existing.FilePath);
            }

            List<CdrFileItemViewModel> added = new List<CdrFileItemViewModel>();
            foreach (string path in paths)
            {
                // Blank entries and any path not ending in .cdr (checked after trimming, ignoring
                // case) are dropped before the path is resolved.
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                // 末尾の拡張子で変換対象かを判定している。
                if (!path.Trim().ToLowerInvariant().EndsWith(".cdr"))
                {
                    continue;
                }

                string fullPath;
                // Paths that GetFullPath rejects are skipped rather than aborting the whole batch.
                try
                {
                    fullPath = System.IO.Path.GetFullPath(path);
                }
                catch (Exception)
                {
                    continue;
                }

                // 存在しないパスは追加しない
                if (!System.IO.File.Exists(fullPath))
                {
                    continue;
                }

                // 同じファイルが既に一覧にある場合は何もしない
                if (!already.Add(fullPath))
                {
                    // already.Add returns false when the resolved path is already present, which
                    // skips the duplicate.
                    continue;
                }

                added.Add(new CdrFileItemViewModel(fullPath));
            }

            // Handlers are attached before each item goes into Files, so a later change of the
            // item re-marks and re-sorts the whole list.
            foreach (CdrFileItemViewModel item in added)
            {
                // ファイルの内容が変わったら、一覧の判定と並びを取り直す
                item.AddChangedHandler(UpdateOutputNameAndWarning);
                Files.Add(item);
            }

            // Runs once after the batch so the new items are marked and sorted together, then the
            // commands refresh because Files.Count may have gone from 0 to positive.
            UpdateOutputNameAndWarning();
            UpdateStartButtonState();
        }

        /// <summary>
        /// Ignored while a run is active because RunConversion walks Files by index; removal keeps
        /// the current order, so no re-sort is needed.
        /// </summary>
        private void ExecuteRemoveFile(CdrFileItemViewModel item)
        {
            if (item == null || IsConverting)
            {
                return;
            }

            Files.Remove(item);
            UpdateStartButtonState();
            RaisePropertyChanged(nameof(Summary));
        }

        private void ExecuteClearFiles()
        {
            if (IsConverting)
            {
                return;
            }

            Files.Clear();
            UpdateStartButtonState();
            RaisePropertyChanged(nameof(Summary));
        }

        /// <summary>
        /// 選択中の変換先バージョンと比べて、各ファイルが変換不要かを取り直し、
        /// 変換中でなければ一覧を並べ直す。
        /// </summary>
        private void UpdateOutputNameAndWarning()
        {
            // With no target the value is 0, so no file can be marked as needing no conversion.
            int toValue = SelectedTarget == null ? 0 : SelectedTarget.Value;
            foreach (CdrFileItemViewModel item in Files)
            {
                // A file needs no conversion only when its source version is known and the target
                // is at least that high; for example, source 1400 with target 1400 is marked,
                // while an unknown source never is.
                item.SetIsNoConvert(item.SourceVersionCode.HasValue && toValue >= item.SourceVersionCode.Value);
            }

            // Sorting is skipped during a run because RunConversion addresses Files by position.
            if (!IsConverting)
            {
                SortFilesByVersionToTopDown();
            }

            RaisePropertyChanged(nameof(Summary));
        }

        /// <summary>
        /// 一覧をバージョン順に並べる。
        /// 同じバージョン同士の時はファイル名順（大文字・小文字を区別しない）で並べる。
        /// </summary>
        private void SortFilesByVersionToTopDown()
        {
            // OrderBy on the nullable version puts files with an unknown version first, and ties
            // fall back to the file name ignoring case.
            List<CdrFileItemViewModel> sorted = Files.OrderBy(item => item.SourceVersionCode).ThenBy(item => item.FileName, StringComparer.OrdinalIgnoreCase).ToList();
            // Items are moved in place instead of replacing the collection, so bound views keep
            // their items; positions before toIndex are already final, so each search finds the
            // item at or after toIndex.
            for (int toIndex = 0; toIndex < sorted.Count; toIndex++)
            {
                int currentIndex = Files.IndexOf(sorted[toIndex]);
                if (currentIndex != toIndex)
                {
                    Files.Move(currentIndex, toIndex);
                }
            }
        }

        /// <summary>件数と内訳の表示用の文字列。</summary>
        public string Summary
        {
            get
            {
                // With no files a prompt is shown instead of counts.
                if (Files.Count == 0)
                {
                    return "追加してください。";
                }

                // For example, 5 files of which 2 need no conversion give "3件 (変換不要 2件)", and with
                // none skipped just "5件".
                int noConvertCount = 0;
                foreach (CdrFileItemViewModel item in Files)
                {
                    if (item.IsNoConvert)
                    {
                        noConvertCount++;
                    }
                }
                int convertTargetCount = Files.Count - noConvertCount;

                if (noConvertCount == 0)
                {
                    return string.Format("{0}件", convertTargetCount);
                }

                return string.Format("{0}件 (変換不要 {1}件)", convertTargetCount, noConvertCount);
            }
        }

        // ---- 2: 変換先バージョンの選択 ----

        /// <summary>変換先バージョンの選択肢。</summary>
        public ObservableCollection<TargetVersion> TargetVersions { get; private set; }

        /// <summary>出力先に同名のファイルが既にある時の動作の選択肢。</summary>
        public ObservableCollection<CollisionOption> Collisions { get; private set; }

        /// <summary>変換先バージョン（TargetVersions）の選択値。</summary>
        public TargetVersion SelectedTarget
        {
            get { return _selectedTarget; }
            set
            {
                // Re-marks and re-sorts only when the value actually changed.
                if (SetProperty(ref _selectedTarget, value))
                {
                    UpdateOutputNameAndWarning();
                }
            }
        }

        /// <summary>同名ファイルがある時の動作（Collisions）の選択値。</summary>
        public CollisionOption SelectedCollision
        {
            get { return _selectedCollision; }
            set
            {
                // CollisionTip is derived from this selection, so it is announced as changed
                // together with it.
                if (SetProperty(ref _selectedCollision, value))
                {
                    RaisePropertyChanged(nameof(CollisionTip));
                }
            }
        }

        /// <summary>選択中の動作の説明文。</summary>
        public string CollisionTip
        {
            get
            {
                // Returns an empty string when nothing is selected.
                if (_selectedCollision != null)
                {
                    return _selectedCollision.GetDescription();
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// 変換ライブラリの変換先一覧から、選択肢に出すバージョンだけを並べる。
        /// </summary>
        private static List<TargetVersion> BuildTargetVersions()
        {
            // Builds the options from the library's name-to-value table.
            List<TargetVersion> options = new List<TargetVersion>();
            foreach (KeyValuePair<string, int> target in PatchVersion.Targets)
            {
                // Both bounds are 1400, so only entries whose value is exactly 1400 are offered.
                if (target.Value >= 1400 && target.Value <= 1400)
                {
                    options.Add(new TargetVersion(target.Value, target.Key));
                }
            }

            // Ascending by value, so the smallest offered version becomes the constructor's
            // default.
            options.Sort((a, b) => a.Value.CompareTo(b.Value));

            return options;
        }

        public bool IsConverting
        {
            get { return _isConverting; }
            private set
            {
                // On a real change, IsIdle is announced too and every command re-evaluates whether
                // it can run.
                if (SetProperty(ref _isConverting, value))
                {
                    RaisePropertyChanged(nameof(IsIdle));
                    UpdateStartButtonState();
                }
            }
        }

        public bool IsIdle
        {
            get { return !_isConverting; }
        }

        /// <summary>変換が終わった時に結果の文を受け取る処理を登録する。</summary>
        public void AddCompletionCallback(Action<string> callback)
        {
            // The callback receives the result text; a run that ends by cancellation without an
            // error sends nothing.
            _conversionCompleted += callback;
        }

        public void RemoveCompletionCallback(Action<string> callback)
        {
            _conversionCompleted -= callback;
        }

        // ---- 5: 進捗表示 ----

        public string ProgressTitle
        {
            get { return _progressTitle; }
            private set { SetProperty(ref _progressTitle, value); }
        }

        public string ProgressFileName
        {
            get { return _progressFileName; }
            private set { SetProperty(ref _progressFileName, value); }
        }

        public string ProgressPhase
        {
            get { return _progressPhase; }
            private set { SetProperty(ref _progressPhase, value); }
        }

        public int ProgressFilePercent
        {
            get { return _progressFilePercent; }
            private set { SetProperty(ref _progressFilePercent, value); }
        }

        public int ProgressBatchPercent
        {
            get { return _progressBatchPercent; }
            private set { SetProperty(ref _progressBatchPercent, value); }
        }

        public bool IsProgressVisible
        {
            get { return _isProgressVisible; }
            private set { SetProperty(ref _isProgressVisible, value); }
        }

        /// <summary>工程の表示名。</summary>
        private static string GetPhaseDisplayName(ConvertPhase phase)
        {
            // Maps each conversion phase to its resource text; any other value gets the default
            // entry.
            switch (phase)
            {
                case ConvertPhase.Starting:
                    return ResourceStrings.fqv(-1226052426);
                case ConvertPhase.Reading:
                    return ResourceStrings.fqv(-1226052437);
                case ConvertPhase.PatchingData1:
                    return ResourceStrings.fqv(-1226052388);
                case ConvertPhase.RebuildingStream:
                    return ResourceStrings.fqv(-1226052403);
                case ConvertPhase.PatchingVersion:
                    return ResourceStrings.fqv(-1226052354);
                case ConvertPhase.Compressing:
                    return ResourceStrings.fqv(-1226052369);
                case ConvertPhase.Packaging:
                    return ResourceStrings.fqv(-1226052380);
                case ConvertPhase.Writing:
                    return ResourceStrings.fqv(-1226052583);
                case ConvertPhase.Done:
                    return ResourceStrings.fqv(-1226161617);
                default:
                    return ResourceStrings.fqv(-1226053597);
            }
        }

        /// <summary>1ファイル分の進み具合（0～1）。工程の位置と工程内の割合から求める。</summary>
        private static double GetProgressRatio(ConvertProgress progress)
        {
            // The phase's integer value is clamped to 0..8 and treated as the number of whole
            // steps already done out of 8.
            int phase = (int)progress.Phase;
            if (phase < 0)
            {
                phase = 0;
            }
            if (phase > 8)
            {
                phase = 8;
            }

            // The in-phase percent is clamped to 0..100 and scaled to 0..1.
            double phaseRatio = progress.Percent < 0 ? 0d : Math.Min(100, progress.Percent) / 100d;
            // For example, phase 3 at 50% gives (3 + 0.5) / 8 = 0.4375; phase 8 at 100% would give
            // 1.125, which is capped to 1.
            double ratio = (phase + phaseRatio) / 8d;
            return ratio > 1d ? 1d : ratio;
        }

        private void ExecuteStart()
        {
            // A second start while running, or a start with an empty list, is ignored.
            if (IsConverting || Files.Count == 0)
            {
                return;
            }

            if (SelectedTarget == null)
            {
                return;
            }

            // 前回の結果を消しておく。
            foreach (CdrFileItemViewModel file in Files)
            {
                // Clears the per-file status from the previous run before anything is counted
                // again.
                file.ResetState();
            }

            // Setting this refreshes all commands, which disables list editing and enables Cancel
            // before the first file starts.
            IsConverting = true;
            IsProgressVisible = true;
            _cancellation = new CancellationTokenSource();

            // Target and collision action are captured now, so changing the selections during the
            // run does not affect it.
            int toVersion = SelectedTarget.Value;
            CdrVersion2 collisionAction = SelectedCollision.ToCollisionAction();

            // RunConversion runs synchronously up to its first await and then returns here; its
            // outcome is reported only through the completion callbacks.
            RunConversion(toVersion, collisionAction);
        }

        /// <summary>
        /// 一覧のファイルを順に変換し、終わったら結果の文を通知する。
        /// </summary>
        private async Task RunConversion(int toVersion, CdrVersion2 collisionAction)
        {
            // The token is read once, so the finally block can still check it after the source has
            // been disposed.
            CancellationToken cancellationToken = _cancellation.Token;

            int done = 0;
            int skipped = 0;
            int failed = 0;
            string lastAction = null;

            try
            {
                // Files.Count is re-read on every pass; the list cannot be edited mid-run because
                // the commands are disabled and removal checks IsConverting.
                for (int i = 0; i < Files.Count; i++)
                {
                    CdrFileItemViewModel item = Files[i];
                    // Cancellation is checked between files, so a file already in progress is left
                    // for the service to stop.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // 変換不要のファイルはスキップとして数える
                    if (item.IsNoConvert)
                    {
                        // Files marked as needing no conversion are counted as skipped and get no
                        // queued state or progress update.
                        skipped++;
                        continue;
                    }

                    // The title counts every listed file; with 5 files, the third file reads "3 /
                    // 5" even if earlier files were skipped.
                    item.SetQueuedState();
                    ProgressTitle = string.Format("変換中 ({0} / {1}件目)", i + 1, Files.Count);
                    ProgressFileName = item.FileName;
                    ProgressPhase = string.Empty;
                    ProgressFilePercent = 0;
                    // This is the batch position before the file starts, for example i = 2 of 5
                    // gives 40.
                    ProgressBatchPercent = Files.Count == 0 ? 0 : i * 100 / Files.Count;

                    // The await resumes on the captured context, so the item state and counters
                    // below are updated outside the worker thread.
                    ConvertResult result = await ConvertFileAsync(item, toVersion, collisionAction, i, Files.Count, cancellationToken);

                    if (result.Status == ConvertStatus.Converted)
                    {
                        item.SetSucceededState(result);
                        done++;
                    }
                    else if (result.Kind == RefusalKind.Cancelled)
                    {
                        // A cancelled result ends the loop at once, and later files are reset in
                        // the finally block.
                        item.SetCancelledState();
                        break;
                    }
                    else if (result.Kind == RefusalKind.Skipped)
                    {
                        // A result of the Skipped kind is recorded through SetFailedState but
                        // counted as skipped.
                        item.SetFailedState(result);
                        skipped++;
                    }
                    else
                    {
                        // Any other refusal counts as a failure.
                        item.SetRefusedState(result);
                        failed++;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // キャンセル
            }
            catch (Exception ex)
            {
                // An unexpected exception stops the rest of the batch, and its message replaces
                // the summary text.
                lastAction = "変換処理でエラーが発生しました：" + ex.Message;
            }
            finally
            {
                // These are cleared in every outcome, so the commands re-enable even after an
                // exception.
                IsConverting = false;
                IsProgressVisible = false;

                // When cancellation was requested, items that never started are returned to their
                // idle state and no summary is built, so lastAction stays null unless an exception
                // set it.
                if (cancellationToken.IsCancellationRequested)
                {
                    // キャンセルで終わった時は、手を付けなかったファイルの状態を戻す。
                    foreach (CdrFileItemViewModel item in Files)
                    {
                        item.ResetIfIdle();
                    }
                }
                else if (lastAction == null)
                {
                    // For example, 3 converted, 1 skipped and 0 failed produce the completion
                    // message followed by those three counts.
                    string summary = failed > 0 ? "一部のファイルで失敗しました。" : "変換が終わりました。";
                    lastAction = summary + "（変換完了 " + done + "件・スキップ " + skipped + "件・失敗 " + failed;
                }

                // Disposing and clearing the source makes a later Cancel press do nothing until
                // the next start.
                if (_cancellation != null)
                {
                    _cancellation.Dispose();
                    _cancellation = null;
                }
            }

            if (lastAction != null)
            {
                // The delegate is copied to a local first, so a handler removed concurrently
                // cannot leave a null being invoked.
                Action<string> handler = _conversionCompleted;
                if (handler != null)
                {
                    handler(lastAction);
                }
            }
        }

        /// <summary>
        /// 1件分の CDR を別スレッドで変換する。
        /// </summary>
        private Task<ConvertResult> ConvertFileAsync(CdrFileItemViewModel item, int toVersion, CdrVersion2 collisionAction, int index, int total, CancellationToken cancellationToken)
        {
            // Progress is created on the calling thread, so each report from the worker is posted
            // back to that thread before it updates the bound properties.
            Progress<ConvertProgress> progress = new Progress<ConvertProgress>(p =>
            {
                ProgressPhase = GetPhaseDisplayName(p.Phase);
                ProgressFilePercent = Math.Max(0, Math.Min(100, p.Percent));
                // The batch bar counts whole files before this one plus this file's fraction; for
                // example, index 2 of 5 at ratio 0.4375 gives round(243.75 / 5) = round(48.75) =
                // 49.
                ProgressBatchPercent = total == 0 ? 0 : (int)Math.Round((index + GetProgressRatio(p)) * 100 / total);
            });
            // The output path comes from OutputPath.DefaultFor with the source path and target
            // version, and is computed before the worker starts.
            string outputPath = GetDefaultOutputPath(item.FilePath, toVersion);

            // Passing the token to Task.Run makes the task cancelled without running if
            // cancellation came first, and awaiting it then throws OperationCanceledException in
            // RunConversion.
            return Task.Run(() =>
            {
                return _conversionService.ConvertFile(item.FilePath, outputPath, toVersion, collisionAction, progress, cancellationToken);
            }, cancellationToken);
        }

        private static string GetDefaultOutputPath(string filePath, int toVersion)
        {
            return OutputPath.DefaultFor(filePath, toVersion);
        }

        private void ExecuteCancel()
        {
            if (_cancellation != null)
            {
                // Only signals the token; RunConversion notices it between files, and the service
                // receives the same token for the file in progress.
                _cancellation.Cancel();
            }
        }

        private void UpdateStartButtonState()
        {
            // Every command is refreshed, not only Start, because all their CanExecute checks
            // depend on IsConverting or Files.Count.
            AddFilesCommand.RaiseCanExecuteChanged();
            RemoveFileCommand.RaiseCanExecuteChanged();
            ClearFilesCommand.RaiseCanExecuteChanged();
            StartCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
        }

        // ---------------------------------------------------------------
        // CanExecute
        // ---------------------------------------------------------------

        private bool CanAddFiles()
        {
            // 変換中は押せない
            return !IsConverting;
        }

        /// <summary>
        /// The item argument is not consulted; only the running state matters.
        /// </summary>
        private bool CanRemoveFile(CdrFileItemViewModel item)
        {
            // 変換中は押せない
            return !IsConverting;
        }

        private bool CanClearFiles()
        {
            // 変換中は押せない
            return !IsConverting && Files.Count > 0;
        }

        private bool CanStart()
        {
            // 変換中でなく、明細が1件以上あれば開始できる
            return !IsConverting && Files.Count > 0;
        }

        private bool CanCancel()
        {
            // 変換中だけ押せる
            return IsConverting;
        }

        // ---------------------------------------------------------------
        // 2: 変換先バージョンの選択
        // ---------------------------------------------------------------

        /// <summary>
        /// 変換先バージョンの 1 行分（表示名と値）。
        /// </summary>
        public sealed class TargetVersion
        {
            public TargetVersion(int value, string name)
            {
                Value = value;
                Name = name;
            }

            public int Value { get; private set; }
            public string Name { get; private set; }
        }

        // ---------------------------------------------------------------
        // 3: 同名ファイルがある時の動作の選択
        // ---------------------------------------------------------------

        /// <summary>
        /// 同名ファイルがある時の動作の 1 行分（表示名・説明・値）。
        /// </summary>
        public sealed class CollisionOption
        {
            /// <summary>
            /// The action and description are exposed only through methods, while Name is a
            /// property for display.
            /// </summary>
            private CdrVersion2 _action;
            private string _description;

            public CollisionOption(CdrVersion2 action, string name, string description)
            {
                _action = action;
                Name = name;
                _description = description;
            }

            /// <summary>選択された動作。</summary>
            public CdrVersion2 ToCollisionAction()
            {
                return _action;
            }

            /// <summary>説明文。</summary>
            public string GetDescription()
            {
                return _description;
            }

            public string Name { get; private set; }
        }
    }
}
