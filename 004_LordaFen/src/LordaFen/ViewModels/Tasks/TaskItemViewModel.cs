/*
 * Backs one task card in the task list, for either a task made locally or one rebuilt from a
 * server list item. Server data enters through FromServerItem, ApplyServerDetail and
 * ApplyPollFromList, which write the private setters. Every setter refreshes all bindings, so
 * computed flags such as Status, HasProgress and ShowImportOnCard need no notifications of their
 * own. The import command downloads the result through ImportResultAsync and places it in the
 * CorelDRAW document. The TaskPoller singleton supplies any recorded placement and remembers
 * successful imports, and the regenerate command asks the poller to rerun the task.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Threading;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Common.Models.DTOs;
using DrareriaInterface.Cdr.Models;
using SilverUtil;

namespace LordaFen.ViewModels.Tasks
{
    /// <summary>
    /// 单个任务项的 ViewModel
    /// </summary>
    public partial class TaskItemViewModel : ViewModelBase
    {
        /// <summary>
        /// Local tasks get a fresh GUID as their id, which FromServerItem overwrites with the
        /// server id. The status text is written to the field directly, so construction raises no
        /// notifications.
        /// </summary>
        public TaskItemViewModel(TaskItemType taskType, string title, string description = null)
        {
            TaskId = Guid.NewGuid().ToString();
            TaskType = taskType;
            Title = title;
            Description = description;
            CreatedAt = DateTime.Now;
            statusText = "进行中";
        }

        /// <summary>通知所有绑定属性刷新。</summary>
        private void RaiseAllPropertiesChanged()
        {
            // WPF treats a null property name as "all properties changed", which is how derived
            // getters like IsCompleted, HasCover and ShowResultUnavailable get refreshed without
            // their own notifications.
            RaisePropertyChanged((string)null);
        }

        // ================= 外部字段属性 =================

        public string TaskId { get; private set; }
        public TaskItemType TaskType { get; private set; }
        public string Title { get; private set; }
        public string Description { get; private set; }
        public DateTime CreatedAt { get; private set; }

        private string statusText;
        public string StatusText
        {
            get { return statusText; }
            private set
            {
                if (statusText == value) return;
                statusText = value;
                RaiseAllPropertiesChanged();
            }
        }

        private double progress;
        /// <summary>
        /// Holds a fraction from 0 to 1: ApplyServerDetail divides the server percent by 100, so a
        /// percent of 40 becomes 0.4. This differs from ImportProgressFromCard, which runs 0–100.
        /// </summary>
        public double Progress
        {
            get { return progress; }
            private set
            {
                if (progress == value) return;
                progress = value;
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>语义化状态枚举。</summary>
        public TaskRunState Status => TaskPollPolicy.Classify(SemanticStatus);

        public bool IsCompleted => Status == TaskRunState.Succeeded;

        public bool IsFailed => Status == TaskRunState.Failed;

        private string errorMessage;
        public string ErrorMessage
        {
            get { return errorMessage; }
            private set
            {
                if (errorMessage == value) return;
                errorMessage = value;
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>
        /// 是否尝试过导入
        /// </summary>
        private bool hasImportAttempted;
        /// <summary>
        /// Becomes true after any card import that returns, whether or not it placed anything, but
        /// stays unchanged when the import throws. FromServerItem seeds it from the poller's record
        /// of completed tasks.
        /// </summary>
        public bool HasImportAttempted
        {
            get { return hasImportAttempted; }
            private set
            {
                if (hasImportAttempted == value) return;
                hasImportAttempted = value;
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>
        /// 任务关联的上下文
        /// </summary>
        public object Tag { get; set; }

        // ================= 服务端富字段 =================

        /// <summary>服务端给的副标题。</summary>
        private string subtitle;
        public string Subtitle
        {
            get { return subtitle; }
            private set { if (subtitle == value) return; subtitle = value; RaiseAllPropertiesChanged(); }
        }

        /// <summary>被处理图（参考图）描述，比如「参考图：1张袜子图片」。</summary>
        private string inputSummary;
        public string InputSummary
        {
            get { return inputSummary; }
            private set { if (inputSummary == value) return; inputSummary = value; RaiseAllPropertiesChanged(); }
        }

        /// <summary>缩略图 URL。</summary>
        private string coverThumbnailUrl;
        public string CoverThumbnailUrl
        {
            get { return coverThumbnailUrl; }
            private set { if (coverThumbnailUrl == value) return; coverThumbnailUrl = value; RaiseAllPropertiesChanged(); }
        }

        /// <summary>原图 URL（大图）。</summary>
        private string coverUrl;
        public string CoverUrl
        {
            get { return coverUrl; }
            private set { if (coverUrl == value) return; coverUrl = value; RaiseAllPropertiesChanged(); }
        }

        /// <summary>服务端原始语义化枚举（pending/processing/succeeded/failed/cancelled）。</summary>
        private string semanticStatus;
        public string SemanticStatus
        {
            get { return semanticStatus; }
            private set { if (semanticStatus == value) return; semanticStatus = value; RaiseAllPropertiesChanged(); }
        }

        /// <summary>任务产物 URL（成功后）。</summary>
        private string resultPrimaryUrl;
        public string ResultPrimaryUrl
        {
            get { return resultPrimaryUrl; }
            private set { if (resultPrimaryUrl == value) return; resultPrimaryUrl = value; RaiseAllPropertiesChanged(); }
        }

        /// <summary>是不是来自服务器的任务。</summary>
        private bool isServerTask;
        /// <summary>
        /// Only FromServerItem sets this, and the setter raises no notification.
        /// </summary>
        public bool IsServerTask
        {
            get { return isServerTask; }
            private set { isServerTask = value; }
        }

        /// <summary>是否允许点卡片查看。</summary>
        private bool canViewResult;
        public bool CanViewResult
        {
            get { return canViewResult; }
            private set { if (canViewResult == value) return; canViewResult = value; RaiseAllPropertiesChanged(); }
        }

        /// <summary>当前用户是否有权限对该任务重新生成。</summary>
        private bool canRegenerate;
        public bool CanRegenerate
        {
            get { return canRegenerate; }
            private set { if (canRegenerate == value) return; canRegenerate = value; RaiseAllPropertiesChanged(); }
        }

        /// <summary>显示在卡片底部的时间字符串（已格式化为本地显示）。</summary>
        private string createdAtString;
        public string CreatedAtString
        {
            get { return createdAtString; }
            private set { if (createdAtString == value) return; createdAtString = value; RaiseAllPropertiesChanged(); }
        }

        /// <summary>缩略图的 ImageSource（异步加载完成后赋值）。</summary>
        private ImageSource coverImageSource;
        public ImageSource CoverImageSource
        {
            get { return coverImageSource; }
            private set
            {
                // Compares by reference, so assigning a new bitmap always notifies, even if it
                // shows the same picture.
                if (ReferenceEquals(coverImageSource, value)) return;
                coverImageSource = value;
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>
        /// Stays false until LoadCoverImageAsync has assigned a frozen bitmap, even when
        /// CoverThumbnailUrl is already known.
        /// </summary>
        public bool HasCover => CoverImageSource != null;

        /// <summary>任务还在跑（pending / processing）。</summary>
        public bool HasProgress => TaskResultPolicy.ShowProgress(Status);

        /// <summary>任务已完成且有产物可导入。</summary>
        public bool CanImportFromServer => TaskResultPolicy.CanImport(Status, ResultPrimaryUrl);

        /// <summary>任务已成功但没拿到结果 URL，需要明确提示用户「产物不可用」，
        /// 避免生图成功却看上去什么都没发生。</summary>
        public bool ShowResultUnavailable => Status == TaskRunState.Succeeded && !CanImportFromServer && !IsImportingFromCard;

        /// <summary>卡片上提示文案。</summary>
        public string ResultUnavailableHint => "未获取到结果产物";

        // ================= 卡片按钮命令 =================

        /// <summary>用户主动点「导入到画布」按钮时调用。</summary>
        public RelayCommand ImportResultCommand => importResultCommand ?? (importResultCommand = new RelayCommand(OnImportResultClicked));
        private RelayCommand importResultCommand;

        /// <summary>
        /// The command has no CanExecute, so the guard is repeated here. The returned task is
        /// discarded because ImportFromListAsync catches its own exceptions.
        /// </summary>
        private void OnImportResultClicked()
        {
            if (!CanImportFromServer) return;
            _ = ImportFromListAsync();
        }

        /// <summary>
        /// Backing field for IsImportingFromCard, which guards against a second import while one is
        /// running.
        /// </summary>
        private bool isImportingFromCard;
        /// <summary>异步 GET 缩略图填充 <see cref="CoverImageSource"/>。</summary>
        public async void LoadCoverImageAsync(Dispatcher uiDispatcher)
        {
            // A blank URL or a null dispatcher leaves the cover unchanged, and so does an empty or
            // failed download.
            if (string.IsNullOrWhiteSpace(CoverThumbnailUrl) || uiDispatcher == null)
                return;

            // The URL is copied before the await, so a later change to CoverThumbnailUrl cannot
            // alter which image this call loads.
            string url = CoverThumbnailUrl;
            var dispatcher = uiDispatcher;
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // bitmap is built through the dispatcher below.
            byte[] data = await AttachBridge.Services.Http.GetBytesAsync(url, 30000).ConfigureAwait(false);
            if (data != null && data.Length != 0)
            {
                dispatcher.BeginInvoke(new Action(delegate
                {
                    MemoryStream ms = new MemoryStream(data);
                    ms.Position = 0L;
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad makes EndInit read the whole stream into memory, so the bitmap does
                    // not depend on the MemoryStream afterwards.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.DelayCreation;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    // Freezing makes the bitmap read-only and usable across threads. If it cannot
                    // be frozen the cover is left unset.
                    if (!bitmap.CanFreeze) return;
                    bitmap.Freeze();
                    CoverImageSource = bitmap;
                }), DispatcherPriority.Background, new object[0]);
            }
        }

        /// <summary>把服务端任务详情应用到卡片模型。</summary>
        public void ApplyServerDetail(UserTaskDetailDto detail)
        {
            // Subtitle and InputSummary are overwritten even with null. The cover URLs, StatusText
            // and CreatedAtString keep their current values when the detail lacks them.
            if (detail == null) return;
            Subtitle = detail.Subtitle;
            InputSummary = detail.InputSummary;
            CoverThumbnailUrl = detail.Cover?.ThumbnailUrl ?? CoverThumbnailUrl;
            CoverUrl = detail.Cover?.Url ?? CoverUrl;
            SemanticStatus = detail.SemanticStatus;
            StatusText = detail.StatusText ?? StatusText;
            // The current and incoming result URLs both go to TaskResultPolicy.AdoptResultUrl,
            // which decides which one the card keeps.
            ResultPrimaryUrl = TaskResultPolicy.AdoptResultUrl(ResultPrimaryUrl, detail.Result?.PrimaryUrl);
            CreatedAtString = TimeUtil.FormatDisplayTime(detail.Time?.CreatedAt) ?? CreatedAtString;
            // Missing Actions turns both permissions off rather than keeping earlier values.
            CanViewResult = detail.Actions?.CanViewResult ?? false;
            CanRegenerate = detail.Actions?.CanRegenerate ?? false;
            // Progress changes only when the detail carries a progress block. A null Percent
            // inside it resets the bar to 0.
            if (detail.Progress != null)
            {
                Progress = (detail.Progress.Percent ?? 0) / 100.0;
            }
        }

        /// <summary>从服务端列表项应用富字段。</summary>
        public void ApplyPollFromList(UserTaskItemDto dto)
        {
            // Unlike ApplyServerDetail, this leaves Subtitle, InputSummary and CanViewResult
            // untouched.
            if (dto == null) return;
            SemanticStatus = dto.SemanticStatus;
            StatusText = dto.StatusText ?? StatusText;
            // 成功时的 finishTime 上来，refresh 一下底部时间
            if (dto.Time?.CompletedAt != null)
            {
                // Once the list item reports a completion time, the card's bottom time shows that
                // instead of the creation time.
                CreatedAtString = TimeUtil.FormatDisplayTime(dto.Time.CompletedAt);
            }
            CanRegenerate = dto.Actions?.CanRegenerate ?? false;
            ResultPrimaryUrl = TaskResultPolicy.AdoptResultUrl(ResultPrimaryUrl, dto.Result?.PrimaryUrl);
            // The cover is reloaded only when the thumbnail URL differs from the current one and
            // the new one is not blank, so repeated polls with the same cover do no new download.
            if (CoverThumbnailUrl == null || CoverThumbnailUrl != dto.Cover?.ThumbnailUrl)
            {
                if (!string.IsNullOrWhiteSpace(dto.Cover?.ThumbnailUrl))
                {
                    CoverThumbnailUrl = dto.Cover.ThumbnailUrl;
                    CoverUrl = dto.Cover.Url;
                    // Fire-and-forget: load the image; the view updates Image.Source when CoverImageSource changes
                    var disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                    // CurrentDispatcher is the dispatcher of the thread running this poll, and
                    // LoadCoverImageAsync posts the finished bitmap back to it.
                    LoadCoverImageAsync(disp);
                }
            }
        }

        /// <summary>
        /// 由服务端列表项创建卡片。The poller supplies the placement recorded for the task and
        /// whether its result was already imported.
        /// </summary>
        internal static TaskItemViewModel FromServerItem(UserTaskItemDto item, TaskPoller poller)
        {
            // item is dereferenced directly, so it must not be null. The constructor's generated
            // id and default status text are then replaced where the server supplies values.
            var vm = new TaskItemViewModel(MapServerBizType(item.TaskType, item.Scene), item.Title, item.Description);
            vm.TaskId = item.TaskId;
            vm.IsServerTask = true;
            // If the server time is blank or unparseable, the card keeps the constructor's
            // DateTime.Now.
            vm.CreatedAt = ParseServerTime(item.Time?.CreatedAt) ?? vm.CreatedAt;
            vm.Subtitle = item.Subtitle;
            vm.InputSummary = item.InputSummary;
            vm.CoverThumbnailUrl = item.Cover?.ThumbnailUrl;
            vm.CoverUrl = item.Cover?.Url;
            vm.SemanticStatus = item.SemanticStatus;
            vm.StatusText = item.StatusText ?? vm.StatusText;
            vm.ResultPrimaryUrl = item.Result?.PrimaryUrl;
            // The completion time wins over the creation time when both exist, matching what
            // ApplyPollFromList shows later.
            vm.CreatedAtString = TimeUtil.FormatDisplayTime(item.Time?.CompletedAt ?? item.Time?.CreatedAt);
            vm.CanViewResult = item.Actions?.CanViewResult ?? false;
            vm.CanRegenerate = item.Actions?.CanRegenerate ?? false;
            // Without a poller the card has no import context in Tag and HasImportAttempted stays
            // false.
            if (poller != null)
            {
                vm.Tag = poller.GetImportContext<CdrImportContext>(item.TaskId);
                vm.HasImportAttempted = poller.IsTaskCompleted(item.TaskId);
            }
            return vm;
        }

        /// <summary>卡片「导入」：下载产物并导入到 CorelDRAW。</summary>
        private async Task ImportFromListAsync()
        {
            // The flag is checked and set on the UI thread before the first await, so a second
            // click while importing returns here.
            if (IsImportingFromCard) return;
            IsImportingFromCard = true;
            ImportFromCardText = "导入中";
            try
            {
                // ConfigureAwait(true) resumes on the UI context, so the property setters that
                // follow raise their notifications there.
                bool imported = await ImportResultAsync(TaskId, ResultPrimaryUrl, p => ImportProgressFromCard = p).ConfigureAwait(true);
                HasImportAttempted = true;
                ToastNotifier.ShowToast(IntPtr.Zero, imported ? "已导入到画布" : "导入失败，请确认已打开 CorelDRAW 文档", !imported, 2500);
            }
            catch (Exception ex)
            {
                ToastNotifier.ShowToast(IntPtr.Zero, "导入失败：" + ex.Message, true, 3000);
            }
            finally
            {
                // Runs on success, failure and exception alike, restoring the import button label
                // and clearing the progress bar.
                IsImportingFromCard = false;
                ImportFromCardText = null;
                ImportProgressFromCard = 0;
            }
        }

        /// <summary>
        /// Downloads a task's result and imports it into the active CorelDRAW document: where a
        /// placement was recorded for the task the old model is replaced and the import takes its
        /// size and position, otherwise the view fits the import. Progress runs 0–100.
        /// </summary>
        internal static async Task<bool> ImportResultAsync(string taskId, string url, Action<double> onProgress)
        {
            var http = AttachBridge.Services.Http;
            // The Http service is shared, so the handler ignores events for other URLs. Download
            // percent is scaled by 0.9: 50% downloaded reports 45, leaving the last tenth for the
            // import step.
            EventHandler<HttpDownloadNotificationEventArgs> onDownload = (sender, e) =>
            {
                var progressPercentage = e.Notification.ProgressPercentage;
                if (progressPercentage.HasValue && string.Equals(e.Notification.Url, url, StringComparison.Ordinal))
                    onProgress?.Invoke(progressPercentage.Value * 0.9);
            };
            string path;
            // The handler is removed in finally, so it does not stay attached when the download
            // throws. That exception then reaches the caller.
            http.DownloadProgressChanged += onDownload;
            try
            {
                path = await DownloadHelper.DownloadFileAsync(url, "TaskCenter", ".png", "task_" + taskId).ConfigureAwait(true);
            }
            finally
            {
                http.DownloadProgressChanged -= onDownload;
            }

            var poller = TaskPoller.GetInstance();
            // A recorded placement makes the import replace the old model at its size and
            // position. Without one the view is fitted to the new import.
            var context = poller.GetImportContext<CdrImportContext>(taskId);
            var service = CdrServiceLocator.Current;
            bool imported = context != null
                ? CdrImportHelper.ImportAndPlace(service, path, context)
                : CdrImportHelper.ImportAndFitView(service, path);
            if (imported)
            {
                // Marking the task completed is what later makes FromServerItem report
                // HasImportAttempted for it. Progress jumps to 100 only on success.
                poller.MarkTaskCompleted(taskId);
                onProgress?.Invoke(100);
            }
            return imported;
        }

        /// <summary>用服务端 bizType 映射到本地 TaskItemType（未知类型兜底 Generic）。</summary>
        private static TaskItemType MapServerBizType(string bizType, string appKey)
        {
            // Matching ignores case, so "Upscale-Pro" maps to ImageUpscalePro, and any unlisted or
            // blank type falls back to Generic.
            if (string.IsNullOrWhiteSpace(bizType)) return TaskItemType.Generic;
            switch ((bizType ?? string.Empty).ToLowerInvariant())
            {
                case "upscale-pro":
                    return TaskItemType.ImageUpscalePro;
                case "vectorize-pro":
                case "image-vectorize-pro":
                    return TaskItemType.ImageVectorizePro;
                case "cutout-pro":
                case "image-cutout":
                    return TaskItemType.ImageCutout;
                default:
                    return TaskItemType.Generic;
            }
        }

        /// <summary>把时间串解析为本地 DateTime。失败返回 null。</summary>
        private static DateTime? ParseServerTime(string iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return null;
            // Parsing uses the current culture. Blank or unreadable strings yield null instead of
            // throwing.
            if (DateTime.TryParse(iso, out var dt)) return dt;
            return null;
        }

        /// <summary>服务端重新生成按钮</summary>
        public RelayCommand RegenerateFromCardCommand => regenerateFromCardCommand ?? (regenerateFromCardCommand = new RelayCommand(OnRegenerateFromCardClicked));
        private RelayCommand regenerateFromCardCommand;

        private void OnRegenerateFromCardClicked()
        {
            _ = RegenerateFromCardAsync();
        }

        /// <summary>重新生成任务：请求服务端重新生成，成功后刷新当前页。</summary>
        private async Task RegenerateFromCardAsync()
        {
            // A blank id or a regeneration already running ends the call without any request or
            // toast.
            if (string.IsNullOrWhiteSpace(TaskId) || IsRegeneratingFromCard)
                return;
            try
            {
                IsRegeneratingFromCard = true;
                var resp = await TaskPoller.GetInstance().RegenerateTaskAsync(TaskId).ConfigureAwait(true);
                IntPtr nullPtr = IntPtr.Zero;
                if (resp != null)
                {
                    ToastNotifier.ShowToast(nullPtr, "已开始重新生成，请到「进行中」查看进度。", false, 2500);
                    // A non-null response counts as success, and the page reload lets the rerun
                    // task show up in the list.
                    await TaskPoller.GetInstance().ReloadCurrentPageAsync().ConfigureAwait(true);
                }
                else
                {
                    ToastNotifier.ShowToast(nullPtr, "操作失败，请稍后再试。", true, 2000);
                }
            }
            catch (Exception ex)
            {
                ToastNotifier.ShowToast(IntPtr.Zero, "操作发生错误：" + ex.Message, true, 2000);
            }
            finally
            {
                // Cleared in finally, so the regenerate button reappears after success, failure or
                // an exception.
                IsRegeneratingFromCard = false;
            }
        }

        /// <summary>重新生成中的状态。</summary>
        private bool isRegeneratingFromCard;

        /// <summary>卡片「导入」loading 状态。</summary>
        public bool IsImportingFromCard
        {
            get => isImportingFromCard;
            private set
            {
                if (isImportingFromCard == value) return;
                isImportingFromCard = value;
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>卡片导入进度（变化不足 1 时不通知）。</summary>
        private double importProgressFromCard;
        public double ImportProgressFromCard
        {
            get => importProgressFromCard;
            private set
            {
                // Changes smaller than 1 are dropped to limit refreshes: from 0, a report of 0.9
                // is ignored but 1.8 is stored.
                if (Math.Abs(importProgressFromCard - value) < 1.0) return;
                importProgressFromCard = value;
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>有产物可导入且未在导入中时显示导入按钮。</summary>
        public bool ShowImportOnCard => CanImportFromServer && !IsImportingFromCard;

        /// <summary>重新生成进行中。</summary>
        public bool IsRegeneratingFromCard
        {
            get => isRegeneratingFromCard;
            private set
            {
                if (isRegeneratingFromCard == value) return;
                isRegeneratingFromCard = value;
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>是否展示重新生成按钮。</summary>
        public bool ShowRegenerateOnCard => TaskResultPolicy.CanShowRegenerate(Status, CanRegenerate, IsRegeneratingFromCard);

        private string importFromCardText;
        public string ImportFromCardText
        {
            // Null means idle, so the button falls back to its default label once the finally
            // block clears the text.
            get => importFromCardText ?? "导入";
            private set
            {
                if (importFromCardText == value) return;
                importFromCardText = value;
                RaiseAllPropertiesChanged();
            }
        }
    }
}
