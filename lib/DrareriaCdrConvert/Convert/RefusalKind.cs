namespace DrareriaCdrConvert.Convert
{
    /// <summary>Why a conversion was refused; None for a converted file.</summary>
    public enum RefusalKind
    {
        None,
        NotLicensed,
        CorruptSource,
        Skipped,
        Busy,
        Cancelled,
        Unexpected
    }
}
