/// <summary>
/// Holds optional minimum and maximum bounds, descriptive strings and a scale that defaults to 1.
/// </summary>
internal sealed class RangeFilter
{
    public double? Minimum;

    public double? Maximum;

    public string Key;

    public string Tag;

    public string Description;

    public int Scale = 1;

    public bool HasBounds()
    {
        return Minimum.HasValue && Maximum.HasValue;
    }
}
