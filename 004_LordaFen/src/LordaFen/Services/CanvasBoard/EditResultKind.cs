/*
 * An edit result arrives as inline bytes, a URL, or a remote task.
 */
namespace LordaFen.Services.CanvasBoard;

public enum EditResultKind
{
    InlineBytes,
    Url,
    RemoteTask
}
