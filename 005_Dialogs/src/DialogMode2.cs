/// <summary>
/// What the price-book dialog shows: nothing, a book's detail or its editor, and over the editor
/// the trial, the interval manager or the unit-change prompt.
/// </summary>
internal enum DialogMode2
{
    None,
    Detail,
    Edit,
    Trial,
    IntervalManage,
    UnitPrompt
}
