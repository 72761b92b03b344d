/*
 * A plain record of one process event. Pid is a property, and the other fields sit behind get/set
 * methods. ToString renders the entry as one log line.
 */
using System;

/// <summary>
/// 一条进程日志：时间、进程号、名称与详情。
/// </summary>
internal sealed class ProcessLogEntry
{
    private int      _pid;
    private string   _name;
    private string   _details;
    private DateTime _timestamp;

    public int Pid
    {
        get { return _pid; }
        set { _pid = value; }
    }

    public string GetName()
    {
        return _name;
    }

    public void SetName(string name)
    {
        _name = name;
    }

    public string GetDetails()
    {
        return _details;
    }

    public void SetDetails(string details)
    {
        _details = details;
    }

    public DateTime GetTimestamp()
    {
        return _timestamp;
    }

    public void SetTimestamp(DateTime timestamp)
    {
        _timestamp = timestamp;
    }

    public override string ToString()
    {
        string details = GetDetails();
        // Details longer than 120 characters are cut to the first 120 plus "...", so a
        // 200-character string prints as 123 characters. Null details print as nothing.
        if (details != null && details.Length > 120)
        {
            details = details.Substring(0, 120) + "...";
        }
        return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}", GetTimestamp(), Pid, GetName(), details);
    }
}
