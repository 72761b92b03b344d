/*
 * Collects the picked image files into row view models, keeps the footer, button and
 * original-upload texts in step with the rows, and turns every row into an order line. The
 * constructor and AddItems wrap each non-null input in an ImageDropItemViewModel. AddItems and
 * RemoveItem then raise notifications for the derived texts, because those getters read Items
 * directly. TryBuildOrderLines asks each row to validate itself and stops at the first failure.
 */
using DrareriaShared.UI.Models;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BrareRia.SelroNex.ViewModels
{
    // 多选图片下单弹窗的视图模型，负责维护上传前的文件行预览、汇总统计和校验逻辑。
    internal sealed class ImageDropDialogViewModel : BindableBase
    {
        private bool _uploadOriginal;
        private bool _isBusy;
        private bool _isDragOver;
        private string _errorText;

        // 初始化弹窗视图模型并写入待预览的图片文件行。
        internal ImageDropDialogViewModel(IEnumerable<SearchCriteria> files)
        {
            // Items must exist before AddItems runs, because AddItems appends to it and raises
            // notifications that read it.
            Items = new ObservableCollection<ImageDropItemViewModel>();
            AddItems(files);
        }

        // 保存当前弹窗内聚合的图片文件行集合。
        public ObservableCollection<ImageDropItemViewModel> Items { get; }

        // 返回当前弹窗内是否已有可确认的图片文件行。
        public bool HasItems => Items.Count > 0;

        // 保存当前弹窗是否处于提交等待状态的忙碌标记。
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        // 保存当前是否有图片正拖拽到对话框内部区域。
        public bool IsDragOver
        {
            get => _isDragOver;
            set => SetProperty(ref _isDragOver, value);
        }

        // 保存当前确认弹窗顶部的错误提示文案。
        public string ErrorText
        {
            get => _errorText;
            set
            {
                // HasError is computed from ErrorText, so it is announced again only when the text
                // really changes; SetProperty returns false for an equal value.
                if (SetProperty(ref _errorText, value))
                {
                    RaisePropertyChanged(nameof(HasError));
                }
            }
        }

        // 返回当前确认弹窗是否存在需要高亮展示的错误提示。
        public bool HasError => !string.IsNullOrEmpty(ErrorText);

        // 保存本次是否按原图上传。
        public bool UploadOriginal
        {
            get => _uploadOriginal;
            set
            {
                if (SetProperty(ref _uploadOriginal, value))
                {
                    RaisePropertyChanged(nameof(UploadOriginalHint));
                }
            }
        }

        // 返回原图上传的单文件大小上限文案。
        internal static string MaxSizeLabel()
        {
            // The label must agree with the 20L * 1024 * 1024 byte threshold used by
            // UploadOriginalHint and ImageDropItemViewModel.ExceedsMaxSize.
            return 20L.ToString() + "MB";
        }

        // 按当前图片数量生成底部统计文案。
        public string SummaryText => $"已选择 {Items.Count} 张图片";

        // 按当前图片数量生成主按钮文案。
        public string AddButtonText => $"生成 {Items.Count} 张图片文件";

        // 按当前图片数量、总字节数和超限张数生成原图上传提示文案。
        public string UploadOriginalHint
        {
            get
            {
                if (!UploadOriginal)
                {
                    return "勾选后，原图将直接上传并跳过压缩与切片（本机改图保存时从该原图实时生成小图）";
                }

                // The threshold is 20 × 1024 × 1024 = 20,971,520 bytes; only larger files are
                // counted, and one of exactly that size is not.
                int oversizeCount = Items.Count(item => item.FileSizeBytes > 20L * 1024 * 1024);
                string oversizeNote = oversizeCount > 0
                    ? $"；其中 {oversizeCount} 张超过 {MaxSizeLabel()}"
                    : string.Empty;
                // Example: three images totalling 5,242,880 bytes, none oversized, give "将上传原图 3
                // 张，合计 5MB".
                return $"将上传原图 {Items.Count} 张，合计 {ImageDropItemViewModel.FormatByteSize(TotalBytes)}{oversizeNote}";
            }
        }

        // 汇总当前弹窗内所有图片的字节数总和，供底部统计文案直接复用。
        public long TotalBytes => Items.Sum(item => item.FileSizeBytes);

        // 把新的图片文件加入当前弹窗并刷新汇总文案。
        internal void AddItems(IEnumerable<SearchCriteria> files)
        {
            // A null sequence is ignored without raising notifications; null entries inside it are
            // skipped one by one.
            if (files == null)
            {
                return;
            }

            foreach (SearchCriteria item in files)
            {
                if (item == null)
                {
                    continue;
                }

                Items.Add(new ImageDropItemViewModel(item));
            }

            // These four properties are computed from Items and raise no notifications of their
            // own, so each change to Items must announce them here.
            RaisePropertyChanged(nameof(HasItems));
            RaisePropertyChanged(nameof(SummaryText));
            RaisePropertyChanged(nameof(AddButtonText));
            RaisePropertyChanged(nameof(UploadOriginalHint));
        }

        // 按目标文件行移除当前弹窗内的一张图片，并同步刷新底部汇总文案。
        internal void RemoveItem(ImageDropItemViewModel item)
        {
            if (item == null)
            {
                return;
            }

            Items.Remove(item);
            RaisePropertyChanged(nameof(HasItems));
            RaisePropertyChanged(nameof(SummaryText));
            RaisePropertyChanged(nameof(AddButtonText));
            RaisePropertyChanged(nameof(UploadOriginalHint));
            // With no rows left there is nothing to validate, so any stale error banner is
            // cleared, which also resets HasError.
            if (Items.Count == 0)
            {
                ErrorText = null;
            }

        }

        // 聚合当前所有图片行的商品上下文输入校验结果，统一产出多图下单请求。
        internal bool TryBuildOrderLines(out List<OrderLineModel> normal, out string error)
        {
            normal = new List<OrderLineModel>();
            error = null;

            for (int index = 0; index < Items.Count; index++)
            {
                OrderLineModel line;
                // Rows are visited in display order, so the first invalid row is the one reported.
                if (!Items[index].TryBuildOrderLine(out line, out string itemError))
                {
                    // The position is 1-based for the user: a failure at index 1 reads "第 2
                    // 张「name」错误！" followed by the row's own message.
                    error = $"第 {index + 1} 张「{Items[index].FileName}」错误！{itemError}";
                    // On failure the caller gets an empty list rather than a partial one.
                    normal.Clear();
                    return false;
                }

                normal.Add(line);
            }

            return true;
        }
    }
}
