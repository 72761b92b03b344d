/// <summary>
/// Wraps one string given at construction, returned unchanged by GetValue.
/// </summary>
sealed class ValueHolder
{
    readonly string _value;

    public ValueHolder(string value)
    {
        _value = value;
    }

    public string GetValue()
    {
        return _value;
    }
}
