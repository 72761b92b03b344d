/*
 * Canvas object kinds, where Image is the only member.
 */
namespace LordaFen.Services.CanvasBoard;

public enum CanvasObjectKind
{
    Image
}
