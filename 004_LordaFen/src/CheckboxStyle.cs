/// <summary>
/// How a notice check box looks while unchecked: plain, or marked as a rule the user must accept.
/// </summary>
internal enum CheckboxStyle
{
    Vacant,
    ContentRemovalRule
}
