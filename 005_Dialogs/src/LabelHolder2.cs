/// <summary>
/// Holds one mutable string label, null until set, via get/set methods.
/// </summary>
internal sealed class LabelHolder2
{
    private string _label;
    public string GetLabel() => _label;
    public void SetLabel(string value) { _label = value; }
}
