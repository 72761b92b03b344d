/*
 * Row model holding input, hit and result text; only IsLastRow raises a change notification, so
 * bound views refresh only for that property.
 */
using Prism.Mvvm;

internal sealed class MatchRow : BindableBase
{
    private bool _isLastRow;

    public string Input { get; set; }

    public string Hit { get; set; }

    public string Result { get; set; }

    public bool IsLastRow
    {
        get { return _isLastRow; }
        set { SetProperty(ref _isLastRow, value); }
    }
}
