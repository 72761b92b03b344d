/*
 * Forwards JSON commands to a pipe client. TryProcess returns false with a null result when the
 * client is null; otherwise it returns whatever SendRequest reports.
 */
using Newtonsoft.Json.Linq;

internal sealed class JsonResolverAdapter : IJsonProcessor
{
    private readonly PipeMessageClient _client;

    public JsonResolverAdapter(PipeMessageClient client)
    {
        _client = client;
    }

    public bool TryProcess(string command, JObject payload, out JObject result)
    {
        if (_client == null)
        {
            result = null;
            return false;
        }
        return _client.SendRequest(command, payload, out result, null);
    }
}
