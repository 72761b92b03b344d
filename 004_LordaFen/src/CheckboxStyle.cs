/// <summary>
/// How a notice's checkbox looks while it is not ticked: plain, or marked as the rule that keeps
/// content from being removed.
/// </summary>
internal enum CheckboxStyle
{
    Vacant,
    ContentRemovalRule
}
