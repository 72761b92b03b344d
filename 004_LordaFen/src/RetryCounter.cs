/// <summary>
/// Stores a single retry count that callers read through GetRetryCount and replace through
/// SetRetryCount.
/// </summary>
internal sealed class RetryCounter
{
    private int _retryCount;

    public void Reset()
    {
    }

    public int GetRetryCount()
    {
        return _retryCount;
    }

    public void SetRetryCount(int count)
    {
        _retryCount = count;
    }
}
