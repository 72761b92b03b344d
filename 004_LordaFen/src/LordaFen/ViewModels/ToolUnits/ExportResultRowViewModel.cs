/*
 * Holds one row of an export result list for binding, with fixed identity fields set once in the
 * constructor and mutable state, file size, error text and thumbnail that raise their own
 * notifications. Null strings are stored as empty, so the bound text never reads null.
 */
using GalaSoft.MvvmLight;
using System.Windows.Media;

namespace LordaFen.ViewModels.ToolUnits
{
    /// <summary>
    /// 导出结果「行」ViewModel。
    /// 含：序号 / 名称 / 文件大小 / 状态 / 缩略图。
    /// 不持有任何 UI 元素，纯数据。
    /// </summary>
    public sealed class ExportResultRowViewModel : ObservableObject
    {
        public ExportResultRowViewModel(int index, string fileName, string sizeText, string dpiText)
        {
            Index = index;
            // Index is zero-based, while the shown number starts at 1 with at least two digits: 0
            // gives "01", 11 gives "12", and 99 gives "100".
            IndexText = (index + 1).ToString("D2");
            FileName = fileName ?? string.Empty;
            SizeText = sizeText ?? string.Empty;
            DpiText = dpiText ?? string.Empty;
        }

        // 序号与基本信息
        public int Index { get; private set; }
        public string IndexText { get; private set; }
        public string FileName { get; private set; }
        public string SizeText { get; private set; }
        public string DpiText { get; private set; }

        // ---- 状态 ----
        private ExportRowState state;
        public ExportRowState State
        {
            get => state;
            set
            {
                if (state == value) return;
                state = value;
                // The four Is flags read the same field, so each is notified here whenever State
                // changes.
                RaisePropertyChanged(nameof(State));
                RaisePropertyChanged(nameof(IsPending));
                RaisePropertyChanged(nameof(IsRunning));
                RaisePropertyChanged(nameof(IsDone));
                RaisePropertyChanged(nameof(IsFailed));
            }
        }

        public bool IsPending => state == ExportRowState.Pending;
        public bool IsRunning => state == ExportRowState.Running;
        public bool IsDone => state == ExportRowState.Done;
        public bool IsFailed => state == ExportRowState.Failed;

        // 文件实际大小（导出完成后填入）
        private string fileSizeText = string.Empty;
        public string FileSizeText
        {
            get => fileSizeText;
            set
            {
                if (fileSizeText == value) return;
                // A null value is stored as empty, so the getter never returns null.
                fileSizeText = value ?? string.Empty;
                RaisePropertyChanged(nameof(FileSizeText));
            }
        }

        // 失败信息
        private string errorText = string.Empty;
        public string ErrorText
        {
            get => errorText;
            set
            {
                if (errorText == value) return;
                errorText = value ?? string.Empty;
                RaisePropertyChanged(nameof(ErrorText));
            }
        }

        // 缩略图
        private ImageSource thumbnail;
        public ImageSource Thumbnail
        {
            get => thumbnail;
            set
            {
                if (thumbnail == value) return;
                thumbnail = value;
                RaisePropertyChanged(nameof(Thumbnail));
                // HasThumbnail derives from the same field, so it is notified together with
                // Thumbnail.
                RaisePropertyChanged(nameof(HasThumbnail));
            }
        }

        public bool HasThumbnail => thumbnail != null;
    }
}
