/// <summary>
/// Holds a status string and a detail string; status is a property, while detail uses get and set
/// methods.
/// </summary>
internal sealed class StatusInfo
{
    private string _status;
    private string _detail;

    public StatusInfo()
    {
    }

    public string Status
    {
        get { return _status; }
        set { _status = value; }
    }

    public string GetDetail()
    {
        return _detail;
    }

    public void SetDetail(string detail)
    {
        _detail = detail;
    }
}
