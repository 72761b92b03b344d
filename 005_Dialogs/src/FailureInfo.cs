/// <summary>
/// 失败信息：出错阶段、错误码与说明。
/// </summary>
internal sealed class FailureInfo
{
    /// <summary>
    /// Stage at which the failure occurred; it is read and written through GetCause and SetCause
    /// rather than through a property.
    /// </summary>
    private ProgressStage _cause;
    /// <summary>
    /// Numeric error code, which stays 0 until SetCode is called.
    /// </summary>
    private int           _code;
    private string        _message;

    public ProgressStage GetCause()
    {
        return _cause;
    }

    public void SetCause(ProgressStage cause)
    {
        _cause = cause;
    }

    public int GetCode()
    {
        return _code;
    }

    public void SetCode(int code)
    {
        _code = code;
    }

    public string Message
    {
        get { return _message; }
        set { _message = value; }
    }
}
