/// <summary>
/// Plain holder for a name string and a value string, both freely settable.
/// </summary>
internal sealed class NameValuePair
{
    public string Name { get; set; }

    public string Value { get; set; }
}
