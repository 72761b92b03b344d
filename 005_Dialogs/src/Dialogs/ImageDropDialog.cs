/*
 * Lets the user collect image package files in a list, by drag-and-drop or a file picker, and then
 * either discard them or close the host dialog with an order selection. Every added file goes
 * through AddFilesAsync. It reads the files off the UI thread, drops invalid and duplicate
 * records, passes the rest through QuoteLinkBinder and hands them to the view model. The single
 * view model holds the shared state: the items, the busy and drag-over flags, and the error text
 * that the bindings show. Prompts open on the main dialog host, and the isDialogOpen flag allows
 * only one at a time, while closing targets the SelroNex host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LordaFen.Utils;
using DrareriaShared.UI.Controls;
using BrareRia.SelroNex.ViewModels;
using BrareRia.Common;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using DrareriaShared.UI.Models;
using SilverUtil.Logging;
using Strings = Resources.Strings;

namespace Dialogs
{
    /// <summary>
    /// 상품 목록 편집 창에서 이미지 파일을 끌어 놓아 상품/재료에 바로 매핑하는 다이얼로그.
    /// </summary>
    internal sealed partial class ImageDropDialog : UserControl
    {
        /// <summary>
        /// Upper bound on list items. AddFilesAsync passes only the remaining room to the reader,
        /// so 47 items already present leave 3 slots.
        /// </summary>
        private const int MaxItemCount = 50;

        /// <summary>
        /// Set for the whole run of AddFilesAsync. While it is set, further add requests return at
        /// once and dragging over the control shows no drop effect.
        /// </summary>
        private bool isAdding;
        /// <summary>
        /// True while a prompt from ShowConfirmAsync or ShowUploadConfirmAsync is awaited. A second
        /// prompt returns null instead of stacking, and Escape starts no close prompt meanwhile.
        /// </summary>
        private bool isDialogOpen;
        /// <summary>
        /// These three are only stored here and handed to QuoteLinkBinder.ApplyQuoteLinks with each
        /// batch of valid records.
        /// </summary>
        private readonly IList<Product> products;
        private readonly IList<Material> materials;
        private readonly string baseDirectory;
        private readonly ImageDropDialogViewModel viewModel;

        /// <summary>
        /// Delegates with the product list, the material list and the directory all null.
        /// </summary>
        internal ImageDropDialog()
            : this(null, null, null)
        {
        }

        /// <summary>
        /// 이미지 끌어놓기 다이얼로그를 초기화합니다.
        /// </summary>
        /// <param name="products">저장/매핑 대상 상품 목록입니다.</param>
        /// <param name="materials">저장/매핑 대상 재료 목록입니다.</param>
        /// <param name="baseDirectory">매핑에 사용할 기준 디렉터리 경로입니다.</param>
        internal ImageDropDialog(IList<Product> products, IList<Material> materials, string baseDirectory)
        {
            InitializeComponent();
            this.products = products;
            this.materials = materials;
            this.baseDirectory = baseDirectory;
            // Created once and returned by every GetViewModel call, so all handlers share the same
            // items and flags.
            viewModel = new ImageDropDialogViewModel(null);
            // Setting DataContext after InitializeComponent makes the XAML bindings resolve
            // against this view model.
            DataContext = GetViewModel();
        }

        /// <summary>
        /// 내부 ViewModel 인스턴스를 반환합니다.
        /// </summary>
        /// <returns>이미지 드롭 다이얼로그 ViewModel입니다.</returns>
        internal ImageDropDialogViewModel GetViewModel()
        {
            return viewModel;
        }

        /// <summary>
        /// 드래그 오버 상태를 갱신합니다.
        /// </summary>
        /// <param name="isDragOver">드래그 오버 여부입니다.</param>
        internal void SetDragOver(bool isDragOver)
        {
            GetViewModel().IsDragOver = isDragOver;
        }

        /// <summary>
        /// 파일 목록을 읽어 이미지 목록에 추가합니다.
        /// </summary>
        /// <param name="paths">추가할 이미지 파일 경로 목록입니다.</param>
        /// <returns>비동기 작업 Task입니다.</returns>
        internal async Task AddFilesAsync(IEnumerable<string> paths)
        {
            // A call made while a batch is still loading is dropped, not queued.
            if (isAdding || paths == null)
            {
                return;
            }

            // For example, 50 minus 47 current items gives 3. A full list shows the maximum
            // message and reads nothing.
            int availableSlots = MaxItemCount - GetViewModel().Items.Count;
            if (availableSlots <= 0)
            {
                GetViewModel().ErrorText = string.Format(Strings.SelroNexImageDrop.MaximumPackageReached, MaxItemCount);
                return;
            }

            // Avoids enumerating a lazy sequence more than once, while arrays such as FileNames or
            // FileDrop data are used as they are.
            string[] pathArray = paths as string[] ?? paths.ToArray();
            if (pathArray.Length == 0)
            {
                return;
            }

            // The flags are set only after every early return, so the finally block below always
            // has a matching set to undo.
            isAdding = true;
            GetViewModel().IsBusy = true;
            GetViewModel().ErrorText = null;

            try
            {
                // The reader runs on a pool thread. Under WPF the await resumes on the UI thread,
                // so the view model updates below happen there.
                var read = await Task.Run(delegate
                {
                    return ImageAppPackageUtil.ReadPackages(pathArray, availableSlots);
                });

                // A reader error ends the batch with nothing added, and the finally block still
                // clears the busy state.
                if (!string.IsNullOrEmpty(read.ErrorMessage))
                {
                    GetViewModel().ErrorText = read.ErrorMessage;
                    return;
                }

                List<SearchCriteria> records = await Task.Run<List<SearchCriteria>>(delegate
                {
                    return read.Packages.ToList();
                });

                // A record that is neither valid nor duplicate is dropped without any message.
                List<SearchCriteria> validRecords = records.Where(record => record.IsValid).ToList();
                List<SearchCriteria> duplicateRecords = records.Where(record => record.IsDuplicate).ToList();
                if (duplicateRecords.Count > 0)
                {
                    // Only the first three duplicate names are listed. Five duplicates give a
                    // count of 5, three names and the more-suffix, while exactly three give no
                    // suffix.
                    string names = string.Join(Strings.SelroNexImageDrop.NameSeparator, duplicateRecords.Take(3).Select(record => record.FileName));
                    GetViewModel().ErrorText = string.Format(Strings.SelroNexImageDrop.DuplicateSkippedFormat, duplicateRecords.Count, names, duplicateRecords.Count > 3 ? Strings.SelroNexImageDrop.MoreSuffix : string.Empty);
                }

                // A duplicate message set above stays visible even when nothing is added.
                if (validRecords.Count == 0)
                {
                    return;
                }

                // The records reach the view model only after QuoteLinkBinder has processed them
                // against the products, the materials and the base directory.
                QuoteLinkBinder.ApplyQuoteLinks(validRecords, products, materials, baseDirectory);
                GetViewModel().AddItems(validRecords);
            }
            catch (Exception ex)
            {
                // Any exception from reading, linking or adding becomes error text, so it never
                // escapes to the async void handlers that call this.
                GetViewModel().ErrorText = Strings.SelroNexImageDrop.PackageAddFailedPrefix + ex.Message;
            }
            finally
            {
                isAdding = false;
                GetViewModel().IsBusy = false;
            }
        }

        /// <summary>
        /// 파일 선택 다이얼로그를 표시하고 선택된 파일을 추가합니다.
        /// </summary>
        /// <returns>비동기 작업 Task입니다.</returns>
        private async Task BrowseFilesAsync()
        {
            var dialog = new OpenFileDialog();
            dialog.Title = Strings.SelroNexImageDrop.ImagePackageFileDialogTitle;
            dialog.Multiselect = true;
            dialog.Filter = Strings.SelroNexImageDrop.AppImagePackageFileDialogFilter;

            // ShowDialog returns a nullable bool, so only an explicit true adds files, and a
            // cancel does nothing.
            if (dialog.ShowDialog() == true)
            {
                await AddFilesAsync(dialog.FileNames);
            }
        }

        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            await BrowseFilesAsync();
        }

        /// <summary>
        /// Clicking the drop zone opens the same picker as the browse button.
        /// </summary>
        private async void DropZone_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            await BrowseFilesAsync();
        }

        private void OnPreviewDragOver(object sender, DragEventArgs e)
        {
            // While a batch is loading, or when the data is not a file list, the drag shows no
            // drop effect and the highlight is not turned on.
            if (isAdding || !e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
            GetViewModel().IsDragOver = true;
        }

        private void OnPreviewDragLeave(object sender, DragEventArgs e)
        {
            // DragLeave also fires when the pointer crosses child elements. A position strictly
            // inside the control, such as (10, 20) in a 300 by 200 control, is taken as that case
            // and keeps the highlight.
            Point point = e.GetPosition(this);
            if (point.X > 0 && point.Y > 0 && point.X < ActualWidth && point.Y < ActualHeight)
            {
                return;
            }

            GetViewModel().IsDragOver = false;
        }

        /// <summary>
        /// 이미지 파일이 Drop 될 때 추가를 시작합니다.
        /// </summary>
        /// <param name="sender">이벤트 발생자</param>
        /// <param name="e">DragEventArgs 정보</param>
        private async void OnPreviewDrop(object sender, DragEventArgs e)
        {
            // The highlight is cleared before the data check, so dropping non-file data still
            // resets it.
            GetViewModel().IsDragOver = false;
            e.Handled = true;
            // Only FileDrop data that arrives as a string array is added, and AddFilesAsync itself
            // ignores drops made while it is busy.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] droppedFiles)
            {
                await AddFilesAsync(droppedFiles);
            }
        }

        private void RevealButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the list item it sits in. Items without a source path
            // are ignored.
            ImageDropItemViewModel item = (sender as FrameworkElement)?.DataContext as ImageDropItemViewModel;
            if (item == null || string.IsNullOrEmpty(item.SourcePath))
            {
                return;
            }

            ExplorerUtil.RevealInExplorer(item.SourcePath);
        }

        /// <summary>
        /// 항목 삭제 버튼 클릭 시 확인 후 목록에서 제거합니다.
        /// </summary>
        /// <param name="sender">이벤트 발생자</param>
        /// <param name="e">RoutedEventArgs 정보</param>
        private async void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            ImageDropItemViewModel item = (sender as FrameworkElement)?.DataContext as ImageDropItemViewModel;
            if (item == null)
            {
                return;
            }

            var content = new SelroNexConfirmContent { Title = Strings.SelroNexImageDrop.RemoveConfirmTitle, Message = Strings.SelroNexImageDrop.RemoveConfirmMessagePrefix + item.FileName + Strings.SelroNexImageDrop.RemoveConfirmMessageSuffix, PrimaryText = Strings.SelroNexImageDrop.RemovePrimaryText, SecondaryText = Strings.SelroNexImageDrop.RemoveSecondaryText, DialogHostIdentifier = DialogHostRoot.MainIdentifier };
            // ShowConfirmAsync returns null when another prompt is open or showing fails, and null
            // never equals the primary result, so the item stays.
            if (Equals(await ShowConfirmAsync(content), Strings.SelroNexImageDrop.ConfirmPrimaryResult))
            {
                GetViewModel().RemoveItem(item);
            }
        }

        /// <summary>
        /// 목록 삭제 확인 다이얼로그를 띄웁니다.
        /// </summary>
        /// <param name="itemCount">확인 대기 중인 항목 수</param>
        /// <returns>사용자가 삭제를 동의했는지 확인하는 비동기 반환값입니다.</returns>
        internal async Task<bool> ConfirmItemCountAsync(int itemCount)
        {
            var content = new SelroNexConfirmContent { Title = Strings.CommonConfirm.ConfirmDeleteTitle, Message = string.Format(Strings.SelroNexImageDrop.ConfirmDeleteAllMessage, itemCount), PrimaryText = Strings.Common.Delete, SecondaryText = Strings.Common.Cancel, DialogHostIdentifier = DialogHostRoot.MainIdentifier };
            // Returns false on cancel, when another prompt is already open, or when showing the
            // prompt fails.
            return Equals(await ShowConfirmAsync(content), Strings.SelroNexImageDrop.ConfirmPrimaryResult);
        }

        /// <summary>
        /// SelroNexConfirmContent 를 대상으로 확인 메시지를 띄웁니다.
        /// </summary>
        /// <param name="content">확인/취소 설정 모델입니다.</param>
        /// <returns>다이얼로그 결과값을 반환하는 비동기 Task입니다.</returns>
        private async Task<object> ShowConfirmAsync(SelroNexConfirmContent content)
        {
            // Returns null at once rather than opening a second prompt over the current one.
            if (isDialogOpen)
            {
                return null;
            }

            isDialogOpen = true;
            try
            {
                // Confirmations are shown on the main host, while the dialog itself is closed
                // through SelroNexIdentifier.
                return await DialogHost.Show(content, DialogHostRoot.MainIdentifier);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(Strings.CommonDialog.SelroNexImageDropTitle, Strings.CommonDialog.ShowConfirmError + ex.Message);
                return null;
            }
            finally
            {
                // Cleared even after an exception, so a failed prompt does not block later
                // prompts.
                isDialogOpen = false;
            }
        }

        /// <summary>
        /// 업로드 확인창을 띄웁니다.
        /// </summary>
        /// <param name="content">확인 세부사항</param>
        /// <returns>사용자 선택값 비동기 반환값입니다.</returns>
        private async Task<LoadFlags> ShowUploadConfirmAsync(UploadConfirmContent content)
        {
            if (isDialogOpen)
            {
                // Same one-prompt guard as ShowConfirmAsync, with null standing for no choice.
                return null;
            }

            isDialogOpen = true;
            try
            {
                // A result that is not LoadFlags becomes null through the as cast, and the caller
                // treats that as a cancel.
                return await DialogHost.Show(content, DialogHostRoot.MainIdentifier) as LoadFlags;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(Strings.CommonDialog.SelroNexImageDropTitle, Strings.CommonDialog.ShowConfirmDetailError + ex.Message);
                return null;
            }
            finally
            {
                isDialogOpen = false;
            }
        }

        /// <summary>
        /// 항목이 있으면 삭제 확인 후 다이얼로그를 닫습니다.
        /// </summary>
        /// <returns>비동기 작업 Task입니다.</returns>
        private async Task ConfirmCloseAsync()
        {
            // With no items the dialog closes without asking. With items, a declined or blocked
            // prompt keeps it open.
            if (GetViewModel().HasItems)
            {
                bool confirmed = await ConfirmItemCountAsync(GetViewModel().Items.Count);
                if (!confirmed)
                {
                    return;
                }
            }

            // A null close result marks a discard, unlike the OrderSelectionState passed when
            // uploading.
            CloseHostDialog(null);
        }

        private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            // Escape is consumed even while a prompt is open, but in that case it starts no second
            // close prompt.
            e.Handled = true;
            if (isDialogOpen)
            {
                return;
            }

            await ConfirmCloseAsync();
        }

        /// <summary>
        /// 주문 라인을 만들고 필요하면 업로드 확인 후 선택 결과로 다이얼로그를 닫습니다.
        /// </summary>
        private async void ConfirmUploadButton_Click(object sender, RoutedEventArgs e)
        {
            List<OrderLineModel> orderLines;
            string errorText;
            // When order lines cannot be built, the view model's error text is shown and the
            // dialog stays open.
            if (!GetViewModel().TryBuildOrderLines(out orderLines, out errorText))
            {
                GetViewModel().ErrorText = errorText;
                return;
            }

            // The upload prompt appears only when originals are not chosen and at least one item
            // exists. Otherwise the current UploadOriginal value is used unchanged.
            if (!GetViewModel().UploadOriginal && GetViewModel().Items.Count > 0)
            {
                // Counts the items flagged as over the size limit. For example, 2 such items set
                // HasWarning and put 2 and the size label into the warning.
                int oversizedCount = GetViewModel().Items.Count(item => item.ExceedsMaxSize);
                var content = new UploadConfirmContent { Title = Strings.SelroNexImageDrop.UploadConfirmTitle, Message = Strings.SelroNexImageDrop.UploadConfirmMessage, UploadOriginal = false, SizeText = string.Format(Strings.SelroNexImageDrop.UploadSizeFormat, GetViewModel().Items.Count, ImageDropItemViewModel.FormatByteSize(GetViewModel().TotalBytes)), WarningText = oversizedCount > 0 ? string.Format(Strings.SelroNexImageDrop.OversizedWarningFormat, oversizedCount, ImageDropDialogViewModel.MaxSizeLabel()) : string.Empty, HasWarning = oversizedCount > 0, DialogHostIdentifier = DialogHostRoot.MainIdentifier };
                LoadFlags result = await ShowUploadConfirmAsync(content);
                // A null result, meaning a cancel or a blocked or failed prompt, or a result whose
                // IsOptional is false, stops the upload.
                if (result == null || !result.IsOptional)
                {
                    return;
                }

                // The prompt's IsEnabled choice replaces UploadOriginal before that value is
                // copied into the selection.
                GetViewModel().UploadOriginal = result.IsEnabled;
            }

            // The selection built here becomes the host dialog's close result.
            var selection = new OrderSelectionState();
            selection.SetSelectedIds(orderLines);
            selection.SetIncludeLocked(GetViewModel().UploadOriginal);
            selection.SetSelectedIds(GetViewModel().Items.Select(item => item.SourcePath).ToList());
            CloseHostDialog(selection);
        }

        private async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            await ConfirmCloseAsync();
        }

        private async void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            await ConfirmCloseAsync();
        }

        private static void CloseHostDialog(object parameter)
        {
            // Closes the dialog under the SelroNex identifier, not the main host that the prompts
            // use.
            DialogHost.Close(DialogHostRoot.SelroNexIdentifier, parameter);
        }
    }
}
