namespace DrareriaCdrConvert.Convert
{
    /// <summary>The steps of one conversion, in order; Done is 8.</summary>
    public enum ConvertPhase
    {
        Starting,
        Reading,
        PatchingData1,
        RebuildingStream,
        PatchingVersion,
        Compressing,
        Packaging,
        Writing,
        Done
    }
}
