/*
 * Inputs for image advice: render and mask flags, the pixel size, an optional mute-until time and
 * the current UTC time.
 */
using System;

namespace LordaFen.Services.CanvasBoard;

public struct ImageAdviceInputs
{
    public bool RendersWholeImageWithoutMask;
    public bool MaskDoesNotLimitRender;
    public bool HasMask;
    public int ImageWidth;
    public int ImageHeight;
    public DateTime? MutedUntilUtc;
    public DateTime NowUtc;
}
