namespace DrareriaCdrConvert.Convert
{
    /// <summary>The outcome of converting one file.</summary>
    public class ConvertResult
    {
        public ConvertStatus Status { get; set; }

        public RefusalKind Kind { get; set; }

        /// <summary>Text for the user.</summary>
        public string Message { get; set; }

        /// <summary>Text for the log.</summary>
        public string Detail { get; set; }

        /// <summary>The written file, for a converted result.</summary>
        public string DstPath { get; set; }

        /// <summary>The message a refusal of this kind shows when nothing more precise is known.</summary>
        public static string DefaultMessage(RefusalKind kind)
        {
            switch (kind)
            {
                case RefusalKind.NotLicensed:
                    return "版本转换未授权";
                case RefusalKind.CorruptSource:
                    return "源文件无法读取或已损坏";
                case RefusalKind.Skipped:
                    return "目标文件已存在，已跳过";
                case RefusalKind.Busy:
                    return "另一个转换正在进行";
                case RefusalKind.Cancelled:
                    return "转换已取消";
                case RefusalKind.None:
                    return string.Empty;
                default:
                    return "转换失败";
            }
        }
    }
}
