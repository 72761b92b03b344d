/*
 * Distinguishes user, assistant and tool-status chat messages.
 */
namespace LordaFen.Common.Models;

public enum ChatMessageKind
{
    User,
    Assistant,
    ToolStatus
}
