/// <summary>
/// Holds a code and a label: the code through get/set methods, the label through a property.
/// </summary>
internal sealed class LabelEntry
{
    private string code;
    private string label;

    public string GetCode()
    {
        return code;
    }

    public void SetCode(string value)
    {
        code = value;
    }

    public string Label
    {
        get { return label; }
        set { label = value; }
    }
}
