using System.Text;

/// <summary>
/// One tool call read from a streamed reply: its key, the tool name and the argument text
/// collected so far.
/// </summary>
internal sealed class ScanState
{
    public string key;

    public string name;

    public readonly StringBuilder buffer = new StringBuilder();
}
