using DrareriaShared.UI.Controls;

namespace Resources
{
    /// <summary>The texts of the image import dialog (ImageDropDialog) and its confirmations.</summary>
    internal static class Strings
    {
        internal static class SelroNexImageDrop
        {
            public const string MaximumPackageReached = "最多只能添加 {0} 张图片";
            public const string NameSeparator = "、";
            /// <summary>
            /// Three placeholders, {0} to {2}. A caller passing fewer arguments makes string.Format
            /// throw FormatException.
            /// </summary>
            public const string DuplicateSkippedFormat = "已跳过 {0} 张重复图片：{1}{2}";
            public const string MoreSuffix = " 等";
            public const string PackageAddFailedPrefix = "添加图片失败：";
            public const string ImagePackageFileDialogTitle = "选择图片";
            /// <summary>
            /// File dialog filter syntax: a display label, a pipe, then patterns separated by
            /// semicolons. Adding a pipe would start a second entry.
            /// </summary>
            public const string AppImagePackageFileDialogFilter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.gif";
            public const string RemoveConfirmTitle = "移除图片";
            /// <summary>
            /// Prefix and suffix wrap the image name in corner brackets, as 「name」.
            /// </summary>
            public const string RemoveConfirmMessagePrefix = "确定从列表中移除「";
            public const string RemoveConfirmMessageSuffix = "」？";
            public const string RemovePrimaryText = "移除";
            public const string RemoveSecondaryText = "取消";
            /// <summary>
            /// A const can only take another constant. Its value is copied in at build time, so a
            /// change to PrimaryResult needs this assembly rebuilt.
            /// </summary>
            public const string ConfirmPrimaryResult = SelroNexConfirmContent.PrimaryResult;
            /// <summary>
            /// {0} is the number of images to be cleared.
            /// </summary>
            public const string ConfirmDeleteAllMessage = "确定清空全部 {0} 张图片？";
            public const string UploadConfirmTitle = "上传图片";
            public const string UploadConfirmMessage = "生成明细前将上传这些图片。";
            public const string UploadSizeFormat = "共 {0} 张，合计 {1}";
            /// <summary>
            /// {0} is a count and {1} a size text. Both must be passed.
            /// </summary>
            public const string OversizedWarningFormat = "其中 {0} 张超过 {1}，将压缩后上传";
        }

        internal static class Common
        {
            public const string Delete = "删除";
            public const string Cancel = "取消";
        }

        internal static class CommonConfirm
        {
            public const string ConfirmDeleteTitle = "确认删除";
        }

        internal static class CommonDialog
        {
            public const string SelroNexImageDropTitle = "ImageDropDialog";
            public const string ShowConfirmError = "显示确认框失败：";
            public const string ShowConfirmDetailError = "显示上传确认失败：";
        }
    }
}
