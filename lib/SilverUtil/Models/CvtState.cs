namespace SilverUtil.Models
{
    /// <summary>State of one file in the version converter.</summary>
    public enum CvtState
    {
        Ready,
        WorkingProgress,
        Success,
        Error,
        FileError,
        DataExceedingLimit
    }
}
