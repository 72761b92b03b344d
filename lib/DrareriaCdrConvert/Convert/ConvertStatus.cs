namespace DrareriaCdrConvert.Convert
{
    /// <summary>Whether a file was converted or the conversion was refused.</summary>
    public enum ConvertStatus
    {
        Converted,
        Refused
    }
}
