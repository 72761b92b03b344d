/*
 * Image roles: source, mask and reference.
 */
namespace LordaFen.Services.CanvasBoard;

public enum ImageRole
{
    Source,
    Mask,
    Reference
}
