using System.Text;

/// <summary>
/// One tool call as it arrives over a chat stream: its call id, the function name, and the
/// argument text, which comes in pieces and is appended to buffer.
/// </summary>
internal sealed class ScanState
{
    public string key;

    public string name;

    public readonly StringBuilder buffer = new StringBuilder();
}
