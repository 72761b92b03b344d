/*
 * Source image format: PNG, or as-is.
 */
namespace LordaFen.Services.CanvasBoard;

public enum SourceImageFormat
{
    Png,
    AsIs
}
