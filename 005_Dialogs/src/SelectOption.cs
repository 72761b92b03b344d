/// <summary>
/// 下拉选项：提交的值、显示的文字，以及该选项计价时显示的单位。
/// </summary>
public class SelectOption
{
    public string Value { get; set; }

    public string Label { get; set; }

    /// <summary>
    /// Each option carries its own unit, so switching options can change the unit shown.
    /// </summary>
    public string DisplayUnit { get; set; }
}
