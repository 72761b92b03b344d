/*
 * A window size pair: the size and the minimum size.
 */
using System.Windows;

namespace LordaFen.Utils;

public struct FittedWindowSize
{
    public Size Size;
    public Size MinSize;
}
